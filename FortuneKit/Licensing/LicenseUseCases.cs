/*
 * The three licence use cases the application and the shell view model call; each hands its
 * arguments to the licence manager.
 */
namespace FortuneKit.Licensing;

/// <summary>手動認証の申請コードを作る。</summary>
public sealed class CreateManualActivationRequestUseCase(ILicenseManager manager)
{
    public ManualActivationRequest Execute(string licenseKey, string identity) => manager.CreateManualRequest(licenseKey, identity);
}

/// <summary>認証キー（ファイルパスまたは本文）を適用する。</summary>
public sealed class ActivateLicenseUseCase(ILicenseManager manager)
{
    public LicenseStatus Execute(string tokenOrPath) => manager.Activate(tokenOrPath);
}

/// <summary>保存済みの認証キーから現在のライセンス状態を得る。</summary>
public sealed class GetLicenseStatusUseCase(ILicenseManager manager)
{
    public LicenseStatus Execute() => manager.GetStatus();
}
