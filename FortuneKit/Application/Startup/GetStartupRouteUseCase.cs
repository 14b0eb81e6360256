/*
 * Decides the first screen: the diagnostics screen until the first run is finished, the
 * activation screen when the licence is not activated and the product allows no trial, otherwise
 * the main screens.
 */
using FortuneKit.Licensing;
using FortuneKit.Presentation.Services;

namespace FortuneKit.Application.Startup;

/// <summary>起動時に開く画面の種類。</summary>
public enum StartupRoute
{
    FirstRun,
    Activation,
    Main,
}

/// <summary>起動時に開く画面を決める。</summary>
public sealed class GetStartupRouteUseCase(IAppStateStore appState, GetLicenseStatusUseCase licenseStatus)
{
    public StartupRoute Execute(bool allowTrialUsage) =>
        !appState.Load().FirstRunCompleted ? StartupRoute.FirstRun
        : !allowTrialUsage && !licenseStatus.Execute().IsActivated ? StartupRoute.Activation
        : StartupRoute.Main;
}
