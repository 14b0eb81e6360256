/*
 * The shell view model's partial property-change hooks: a screen change passes the lock and the
 * edition's screen policy before the title and nav highlight follow it; a customer change fills
 * the intake fields and reloads that customer's reading history; a nav item change moves the
 * screen; question and theme edits regenerate the reading text; a ruleset change resets the cast
 * method and the comparison table. Also the snapshot record saved with each reading session.
 */
using ZhouyiPro.Core.Domain;
using FortuneKit.Presentation.ViewModels;
using ZhouyiPro.Presentation.Navigation;
using ZhouyiPro.Presentation.Models;

namespace ZhouyiPro.Presentation.ViewModels;

public partial class ShellViewModel : FortuneShellViewModelBase
{
    partial void OnSelectedScreenChanged(AppScreen value)
    {
        // While locked, any screen other than Activation is replaced by Activation; that
        // assignment re-enters this handler with Activation, which passes this check, so the
        // return keeps the rest from running twice.
        if (IsLocked && value != AppScreen.Activation)
        {
            SelectedScreen = AppScreen.Activation;
            return;
        }

        // Screens rejected by AppScreenPolicy fall back to Dashboard, again through a re-entrant
        // assignment.
        if (!AppScreenPolicy.IsAllowed(value))
        {
            SelectedScreen = AppScreen.Dashboard;
            return;
        }

        // Reached only for an accepted screen, so the title and nav highlight follow the screen
        // actually shown.
        OnPropertyChanged(nameof(CurrentScreenTitle));
        SyncNavSelection();
    }

    partial void OnSelectedCustomerChanged(CustomerListItem? value)
    {
        // The delete command's CanExecute depends on the selection, so it is re-queried on every
        // change, including a change to null.
        OnPropertyChanged(nameof(CanDeleteSelectedCustomer));
        DeleteSelectedCustomerCommand.NotifyCanExecuteChanged();
        // A null selection leaves the intake fields as they were; only the reading history is
        // refreshed.
        if (value is not null)
        {
            this.IntakeDisplayName = value.DisplayName;
            this.IntakeGenderText = value.GenderLabel;
            // Written as yyyy/MM/dd, e.g. 1990/04/07, which CreateCustomer later parses with the
            // invariant culture.
            this.IntakeBirthDateText = value.BirthDate.ToString("yyyy/MM/dd");
        }

        RefreshReadingHistory();
    }

    partial void OnSelectedNavItemChanged(NavItem? value)
    {
        // Changes made while _isSyncingNav is set, and cleared selections, are ignored so they
        // don't feed back into SelectedScreen.
        if (_isSyncingNav || value is null)
        {
            return;
        }

        SelectedScreen = value.Screen;
    }

    partial void OnIntakeQuestionChanged(string value) => RegenerateReadingText();

    partial void OnIntakeThemeTextChanged(string value) => RegenerateReadingText();

    partial void OnSelectedRulesetIdChanged(string value)
    {
        // Switching ruleset resets the shown cast method to the new ruleset's default.
        SelectedCastMethodLabel = ZhouyiCodes.Label(CurrentRuleset.DefaultCastMethod);
        RefreshRulesetComparison();
        OnPropertyChanged(nameof(CurrentRuleset));
        OnPropertyChanged(nameof(CurrentRulesetLabel));
    }

    /// <summary>
    /// Flat record of a reading's inputs and primary result; every field except PrimaryNo is
    /// nullable, and the method is held as text.
    /// </summary>
    private sealed record ReadingSnapshotDto(
        string? Method,
        long? Seed,
        int[]? ManualLines,
        int? RyakuzeiHexagramNo,
        int? RyakuzeiChangingLine,
        string? Question,
        string? Theme,
        string? DisplayName,
        int PrimaryNo,
        string? PrimaryName);
}
