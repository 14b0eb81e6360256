/*
 * Runs whole user jobs on a ShellViewModel from ShellFactory. The jobs are trial limits and
 * activation, casting by seed, by six lines or by hexagram and line, user rulesets, fortunes,
 * compatibility, customers and sessions in the database, appointments, PDF export and preview,
 * offline AI fallbacks, quick lookup and JSON export. Commands are executed as the UI would run
 * them, and results are read back from shell properties and status messages. Several tests build a
 * second shell from the same factory to show that what the first saved survives a restart.
 */
using System.Security.Cryptography;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Presentation.Navigation;
using ZhouyiPro.Presentation.ViewModels;

namespace ZhouyiPro.Tests.Presentation;

/// <summary>The shell's jobs, driven as App's self-test and headless modes drive them.</summary>
[Collection(nameof(Text.PremiumLibraryCollection))]
public sealed class ShellJobTests : IDisposable
{
    private readonly ShellFactory _factory = new();

    public void Dispose() => _factory.Dispose();

    /// <summary>Manual six-line entry; values are given from the first (bottom) line up.</summary>
    internal static void CastManual(ShellViewModel shell, string values)
    {
        shell.SelectedCastMethodLabel = ZhouyiCodes.Label(CastMethod.Manual);
        shell.ManualInputMode = "六爻入力";
        foreach (var line in shell.ManualLines) line.SelectedValue = values[line.Position - 1] - '0';
        shell.ExecuteCastCommand.Execute(null);
    }

    [Fact]
    public void TrialStartsRestrictedAndActivationLiftsIt()
    {
        var shell = _factory.Create();
        // A fresh factory has no kept token, so the shell starts in trial on the first-run screen
        // with only four screens offered.
        Assert.True(shell.IsTrial);
        Assert.Equal(AppScreen.FirstRun, shell.SelectedScreen);
        Assert.Equal([AppScreen.Intake, AppScreen.Chart, AppScreen.Editor, AppScreen.Settings], shell.NavItems.Select(n => n.Screen));
        shell.StartWorkCommand.Execute(null);
        Assert.Equal(AppScreen.Intake, shell.SelectedScreen);

        // A manual cast is refused in trial: the status names the trial edition and no reading is
        // kept.
        CastManual(shell, "987678");
        Assert.Contains("体験版", shell.StatusMessage);
        Assert.Null(shell.LastReading);
        shell.SelectedCastMethodLabel = ZhouyiCodes.Label(CastMethod.Coin);
        // A seeded coin cast still works in trial, but its preview carries the trial footer.
        shell.RecomputeReadingWithSeed(1L);
        Assert.Contains("体験版", shell.PreviewText); // the trial footer
        shell.CreateCustomerCommand.Execute(null);
        // Creating a customer adds nothing in trial.
        Assert.Empty(shell.Customers);
        shell.ChatInput = "互卦とは？";
        shell.SendChatCommand.Execute(null);
        // Instead of answering, the chat reply points to the product edition.
        Assert.Contains("製品版", shell.ChatMessages[^1].Text);

        // A token signed by any other key is refused.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        shell.ActivationTokenInput = _factory.Token(otherKey);
        shell.ActivateLicenseCommand.Execute(null);
        Assert.True(shell.IsTrial);
        // The refusal message names the signature as the reason.
        Assert.Contains("署名", shell.StatusMessage);

        _factory.Activate(shell);
        Assert.True(shell.IsActivated);
        // Activation opens all 24 screens and moves to the dashboard.
        Assert.Equal(24, shell.NavItems.Count);
        Assert.DoesNotContain("体験版", shell.ProductName);
        Assert.Contains("認証済み", shell.LicenseState);
        Assert.Equal(AppScreen.Dashboard, shell.SelectedScreen);

        // The next start reads the kept token and skips the first-run screen.
        var next = _factory.Create();
        Assert.True(next.IsActivated);
        Assert.Equal(AppScreen.Dashboard, next.SelectedScreen);
    }

    [Fact]
    public void SeededCastsRepeatAndManualCastsCannotBeRedrawn()
    {
        var shell = _factory.CreateActivated();
        shell.RecomputeReadingWithSeed(20260614L);
        // The same seed must reproduce the same signature, which lets signatures identify casts.
        var first = shell.LastReading!.CastSignatureValue;
        shell.RecomputeReadingWithSeed(20260614L);
        Assert.Equal(first, shell.LastReading!.CastSignatureValue);
        Assert.Equal(5, shell.FiveHexagrams.Count);
        shell.SelectedCastMethodLabel = ZhouyiCodes.Label(CastMethod.Ryakuzei);
        shell.RecomputeReadingWithSeed(20260701L);
        // With the Ryakuzei method, the seeded cast has exactly one changing line.
        Assert.Single(shell.LastReading!.ChangingLinePositions);

        CastManual(shell, "987678");
        // In "987678", the 9 at position 1 and the 6 at position 4 are the changing lines the
        // reading reports.
        Assert.Equal([1, 4], shell.LastReading!.ChangingLinePositions);
        Assert.Equal(AppScreen.Chart, shell.SelectedScreen);
        var signature = shell.LastReading.CastSignatureValue;
        // Redraw is refused for a manual cast: a status explains it and the signature stays the
        // same.
        shell.RedrawCommand.Execute(null);
        Assert.Contains("引き直し", shell.StatusMessage);
        Assert.Equal(signature, shell.LastReading.CastSignatureValue);
    }

    [Theory]
    [InlineData("1", "3", null)]
    [InlineData("65", "1", "1〜64")]
    [InlineData("1", "7", "1〜6")]
    public void RyakuzeiEntryTakesHexagramAndChangingLine(string hexagram, string line, string? refusal)
    {
        var shell = _factory.CreateActivated();
        shell.SelectedCastMethodLabel = ZhouyiCodes.Label(CastMethod.Manual);
        shell.ManualInputMode = "略筮式入力";
        shell.ManualRyakuzeiHexagramNoText = hexagram;
        shell.ManualRyakuzeiChangingLineText = line;
        shell.ExecuteCastCommand.Execute(null);
        if (refusal is null)
        {
            Assert.Equal(1, shell.LastReading!.Primary.No);
            Assert.Equal([3], shell.LastReading.ChangingLinePositions);
        }
        else
        {
            Assert.Contains(refusal, shell.StatusMessage);
            Assert.Null(shell.LastReading);
        }
    }

    [Theory]
    [InlineData(true, FocusRule.QianUseNine)]
    [InlineData(false, FocusRule.TransformedHexagramStatement)]
    public void UserDefinedRulesetDecidesQianKunSpecialLines(bool useQianKun, FocusRule focus)
    {
        var shell = _factory.CreateActivated();
        shell.UserDefinedUseQianKun = useQianKun;
        shell.SaveUserDefinedRulesetCommand.Execute(null);
        Assert.Equal("USER_DEFINED", shell.SelectedRulesetId);
        Assert.True(File.Exists(_factory.P("user-ruleset.json")));

        // With every line a 9, the extra seventh line text is the focus only when the Qian/Kun
        // option is on. Otherwise the focus rule moves to the transformed hexagram's statement.
        CastManual(shell, "999999");
        Assert.Equal(focus, shell.LastReading!.FocusRule);
        Assert.Equal(useQianKun, shell.PrimaryLineTexts.Single(l => l.Position == 7).IsFocus);
    }

    [Fact]
    public void FortunesForTheYearTheMonthsAndTheDay()
    {
        // Built without activation, so the three fortunes have to work in trial as well.
        var shell = _factory.Create();
        shell.ComputeAnnualFortuneCommand.Execute(null);
        shell.ComputeMonthlyFortuneCommand.Execute(null);
        shell.ComputeDailyFortuneCommand.Execute(null);
        foreach (var text in new[] { shell.AnnualFortuneText, shell.MonthlyFortuneText, shell.DailyFortuneText })
        {
            Assert.False(string.IsNullOrWhiteSpace(text));
            Assert.DoesNotContain("エラー", text);
        }
        Assert.Equal(12, shell.MonthlyOverview.Count);
        Assert.NotEmpty(shell.MonthlyFortuneChartSvg);
    }

    [Fact]
    public void OneToOneAndGroupCompatibility()
    {
        var shell = _factory.CreateActivated();
        // Compatibility needs another customer, so with nobody stored it returns false.
        Assert.False(shell.ComputeOneToOneCompatibility()); // nobody to pair with yet
        foreach (var name in new[] { "サンプル 次郎", "サンプル 三郎" })
        {
            shell.IntakeDisplayName = name;
            shell.CreateCustomerCommand.Execute(null);
        }
        shell.IntakeDisplayName = "サンプル 花子";
        Assert.True(shell.ComputeOneToOneCompatibility());
        Assert.Equal(5, shell.CompatibilityThemes.Count);
        Assert.Contains("サンプル 花子（", shell.CompatibilitySummary);

        shell.GroupMembers[0].IsSelected = true;
        shell.ComputeGroupCompatibilityCommand.Execute(null);
        // One selected member is refused with a "two or more" message. Two members give exactly
        // one pair.
        Assert.Contains("2名以上", shell.GroupSummary);
        shell.GroupMembers[1].IsSelected = true;
        shell.ComputeGroupCompatibilityCommand.Execute(null);
        Assert.Single(shell.GroupPairs);
    }

    [Fact]
    public void CustomersAreKeptSearchedDeletedAndTheirReadingsReproduced()
    {
        var shell = _factory.CreateActivated();
        shell.IntakeDisplayName = "サンプル 花子";
        shell.CreateCustomerCommand.Execute(null);
        Assert.Equal("サンプル 花子", shell.SelectedCustomer!.DisplayName);
        shell.SelectedCastMethodLabel = ZhouyiCodes.Label(CastMethod.Coin);
        // This cast stores a session for the selected customer, so the history holds one entry.
        shell.ExecuteCastCommand.Execute(null);
        var signature = shell.LastReading!.CastSignatureValue;
        var session = Assert.Single(shell.ReadingHistory);

        // A different seeded cast runs first, so reproducing must restore the stored signature
        // rather than keep the current one.
        shell.RecomputeReadingWithSeed(1L);
        shell.ReproduceReadingSessionCommand.Execute(session);
        Assert.Equal(signature, shell.LastReading!.CastSignatureValue);
        Assert.Contains("再現", shell.StatusMessage);

        var reopened = _factory.Create(); // loads the customers through the search use case
        Assert.Equal("サンプル 花子", Assert.Single(reopened.Customers).DisplayName);
        Assert.Single(reopened.ReadingHistory);
        _factory.Dialog.Answer = false;
        // A declined confirmation keeps the customer. An accepted one deletes it and disables the
        // command, and a third shell shows the delete reached the database.
        reopened.DeleteSelectedCustomerCommand.Execute(null);
        Assert.Single(reopened.Customers);
        _factory.Dialog.Answer = true;
        reopened.DeleteSelectedCustomerCommand.Execute(null);
        Assert.Empty(reopened.Customers);
        Assert.False(reopened.DeleteSelectedCustomerCommand.CanExecute(null));
        Assert.Empty(_factory.Create().Customers);

        // A session that cannot be stored (the database cannot be opened) is reported, not passed off as saved.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_factory.P("Data/zhouyi-pro.db"));
        Directory.CreateDirectory(_factory.P("Data/zhouyi-pro.db"));
        shell.ExecuteCastCommand.Execute(null);
        Assert.Contains("保存に失敗", shell.StatusMessage);
    }

    [Fact]
    public void AppointmentsAndRevenue()
    {
        var shell = _factory.Create();
        shell.NewAppointmentName = "サンプル 花子";
        shell.AddAppointmentCommand.Execute(null);
        Assert.Equal("サンプル 花子", Assert.Single(shell.Appointments).CustomerName);
        // The appointment is added with the default date, and the summary counts it in the current
        // month.
        Assert.Contains("今月 1 件", shell.RevenueSummaryText);
        Assert.Equal(12, shell.MonthlyRevenue.Count);

        // An unparseable date is refused with the expected format, and a fresh shell still sees
        // only one appointment.
        shell.NewAppointmentDate = "来週の火曜";
        shell.AddAppointmentCommand.Execute(null);
        Assert.Contains("yyyy/MM/dd", shell.StatusMessage);
        Assert.Single(_factory.Create().Appointments);
    }

    [Fact]
    public async Task PdfReportsAndPreviewPages()
    {
        var shell = _factory.CreateActivated();
        var folder = Directory.CreateDirectory(_factory.P("pdf")).FullName;
        shell.RecomputeReadingWithSeed(20260614L);
        // A null pick means cancel. Asking each time is still on at this point, so the picker is
        // consulted.
        _factory.Picker.Folder = null;
        await shell.ExportPdfReportCommand.ExecuteAsync("standard");
        Assert.Contains("キャンセル", shell.PdfStatusMessage);

        // With asking turned off, the fixed folder is used, and the status reports it.
        shell.AskPdfLocationEachTime = false;
        shell.PdfSaveFolder = folder;
        await shell.ExportPdfReportCommand.ExecuteAsync("standard");
        Assert.Contains(folder, shell.PdfStatusMessage);
        await shell.ExportPdfReportCommand.ExecuteAsync("detail");
        // The detail report's file name contains 卦象詳解, which is how it is picked out of the
        // folder.
        var detail = Directory.GetFiles(folder, "*.pdf").Single(f => f.Contains("卦象詳解"));
        Assert.Contains("六爻全爻辞", Pdf.PdfExporterTests.ReadPdf(detail));
        await shell.ExportPdfReportCommand.ExecuteAsync("compatibility");
        // Compatibility export is refused until a result exists. After one is computed, the folder
        // holds three PDFs: standard, detail and compatibility.
        Assert.Contains("相性を計算してから", shell.PdfStatusMessage);
        shell.IntakeDisplayName = "サンプル 太郎";
        shell.CreateCustomerCommand.Execute(null);
        shell.IntakeDisplayName = "サンプル 花子";
        Assert.True(shell.ComputeOneToOneCompatibility());
        await shell.ExportPdfReportCommand.ExecuteAsync("compatibility");
        Assert.Equal(3, Directory.GetFiles(folder, "*.pdf").Length);

        await shell.RefreshPreviewCommand.ExecuteAsync("standard");
        Assert.NotEmpty(shell.PreviewPages);
        Assert.StartsWith("全", shell.PreviewStatus);

        var next = _factory.Create(); // the folder and the ask-each-time choice are kept
        Assert.Equal(folder, next.PdfSaveFolder);
        Assert.False(next.AskPdfLocationEachTime);
    }

    [Fact]
    public async Task EditorPolishChatAndSocialPostFallBackOffline()
    {
        var shell = _factory.CreateActivated();
        shell.IntakeDisplayName = "サンプル 花子";
        shell.IntakeQuestion = "転職するかどうか、山田花子個人の秘密の悩みについて教えてください。";
        shell.RecomputeReadingWithSeed(20260614L);

        // The AI is switched off, so polishing falls back to the offline polisher and appends its
        // trailer.
        await shell.PolishReadingTextCommand.ExecuteAsync(null);
        Assert.EndsWith(ShellFactory.Trailer, shell.ReadingEditorText);
        Assert.Contains("オフライン", shell.StatusMessage);

        shell.ChatInput = "互卦ってどういう意味ですか？";
        // The chat holds a welcome message first, then the user's message, then the fixed
        // unavailable reply.
        await shell.SendChatCommand.ExecuteAsync(null);
        Assert.True(shell.ChatMessages[0].IsWelcome);
        Assert.True(shell.ChatMessages[^2].IsUser);
        Assert.Equal(ShellFactory.Unavailable, shell.ChatMessages[^1].Text);

        await shell.GenerateSocialPostCommand.ExecuteAsync(null);
        var draft = shell.SocialPostDraftText!;
        Assert.Contains(shell.LastReading!.Primary.Name, draft);
        // The social post names the primary hexagram but must leave out the customer's name and
        // every word of the private question checked here.
        foreach (var secret in new[] { "花子", "サンプル", "山田花子", "秘密" }) Assert.DoesNotContain(secret, draft);
    }

    [Fact]
    public void QuickLookupJsonExportAndMasterIntegrity()
    {
        var shell = _factory.Create();
        shell.QuickLookupInput = "111111";
        // "111111" is found as hexagram 1, while "65" is reported as not found.
        shell.RunQuickLookupCommand.Execute(null);
        Assert.Contains("第1卦", shell.QuickLookupResult);
        shell.QuickLookupInput = "65";
        shell.RunQuickLookupCommand.Execute(null);
        Assert.Contains("見つかりません", shell.QuickLookupResult);

        shell.ExportReadingJsonCommand.Execute(null);
        // Export before any cast is refused. After a cast, the last line of the status is the
        // written file's path, which the test reads and then deletes.
        Assert.Contains("立筮実行後", shell.JsonExportStatus);
        shell.RecomputeReadingWithSeed(20260614L);
        shell.ExportReadingJsonCommand.Execute(null);
        var path = shell.JsonExportStatus!.Split('\n')[^1];
        var json = File.ReadAllText(path);
        File.Delete(path);
        Assert.Contains(shell.LastReading!.CastSignatureValue, json);

        Assert.Contains("正常", shell.MasterIntegritySummary);
        Assert.Equal(19, shell.MasterRows.Count);
        Assert.Equal(8, shell.TrigramRows.Count);
        Assert.Equal(4, shell.RulesetComparisonRows.Count);
    }
}
