/*
 * Drives the premium child view models through a ShellViewModel built by ShellFactory, reaching
 * each one through a shell property: dictionary and library, daily hexagram, live cockpit and
 * presentation script, mail reading pack, and report studio. Most tests first activate, create a
 * customer and cast with a fixed seed, so the reading is the same on every run. Anything saved to
 * a store is checked by reopening a store or view model on the factory's folder.
 */
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Presentation.ViewModels;

namespace ZhouyiPro.Tests.Presentation;

/// <summary>The premium screens' view models, as the shell builds and feeds them.</summary>
[Collection(nameof(Text.PremiumLibraryCollection))]
public sealed class ChildViewModelTests : IDisposable
{
    /// <summary>
    /// A fresh factory per test instance. Dispose removes its folder and restores the premium
    /// switch.
    /// </summary>
    private readonly ShellFactory _factory = new();

    public void Dispose() => _factory.Dispose();

    private ShellViewModel CastForCustomer()
    {
        // Activation comes first, because a trial shell leaves the customer list empty when asked
        // to create one.
        var shell = _factory.CreateActivated();
        shell.IntakeDisplayName = "サンプル 花子";
        shell.CreateCustomerCommand.Execute(null);
        // A fixed seed gives the same reading on every run.
        shell.RecomputeReadingWithSeed(20260614L);
        return shell;
    }

    [Fact]
    public void DictionarySearchAndLibraryFilter()
    {
        var shell = CastForCustomer();
        Assert.Equal(64, shell.Dictionary.FilteredEntries.Count);
        shell.Dictionary.SearchAndSelect("龍");
        // A search narrows the 64 entries but neither empties the list nor keeps all of them.
        Assert.InRange(shell.Dictionary.FilteredEntries.Count, 1, 63);
        shell.Dictionary.SelectByNo(2);
        Assert.Equal(2, shell.Dictionary.SelectedEntry!.No);
        Assert.Equal("用六", shell.Dictionary.SelectedEntryLineTexts[^1].PositionLabel);

        var library = shell.Library;
        Assert.True(library.HasReading);
        library.RelatedOnly = true;
        // With RelatedOnly set, the hit count equals the related count and falls strictly between
        // none and all.
        Assert.Equal(library.RelatedCount, library.HitCount);
        Assert.InRange(library.HitCount, 1, library.TotalCount - 1);
        library.SearchText = "該当しない語句";
        Assert.Equal(0, library.HitCount);
        // A search with no hits also clears the selection.
        Assert.Null(library.SelectedEntry);
    }

    [Fact]
    public void DailyHexagramFollowsTheDateOnly()
    {
        var daily = _factory.Create().DailyHexagram;
        // Slash-separated date text is accepted. The expected hexagram comes from the daily
        // service for that date alone, using a fresh engine, so no shell state can affect it.
        daily.SelectedDateText = "2026/06/14";
        var expected = DailyHexagramService.Compute(new ZhouyiEngine(), new DateOnly(2026, 6, 14));
        Assert.Equal(expected.Reading.Primary.No, daily.Today!.HexagramNo);
        Assert.NotEmpty(daily.GuidanceText);

        // An invalid date sets a status message and leaves the last valid date selected.
        daily.SelectedDateText = "2026-13-40";
        Assert.NotEmpty(daily.DateInputStatus);
        Assert.Equal(new DateOnly(2026, 6, 14), daily.SelectedDate);
    }

    [Fact]
    public void LiveCockpitNotesAndPresentationScript()
    {
        var shell = CastForCustomer();
        var cockpit = shell.LiveCockpit;
        Assert.NotEmpty(cockpit.Sections);
        cockpit.NoteText = "転職の時期について追加で相談。";
        cockpit.SaveNoteToHistoryCommand.Execute(null);
        cockpit.SelectedNote = Assert.Single(cockpit.NoteHistory);
        // The fake dialog says no first, so the note stays. It then says yes, and the note is
        // removed.
        _factory.Dialog.Answer = false;
        cockpit.DeleteSelectedNoteCommand.Execute(null);
        Assert.Single(cockpit.NoteHistory);
        _factory.Dialog.Answer = true;
        cockpit.DeleteSelectedNoteCommand.Execute(null);
        Assert.Empty(cockpit.NoteHistory);

        var presentation = shell.Presentation;
        Assert.True(presentation.HasChart);
        // Choosing a 30-minute course splits the script so that its chapter minutes add up to
        // exactly 30.
        presentation.SetCourseMinutesCommand.Execute(30);
        Assert.NotEmpty(presentation.ScriptChapters);
        Assert.Equal(30, presentation.ScriptChapters.Sum(c => c.Minutes));
    }

    [Fact]
    public void MailReadingPackDraftTemplatesAndExport()
    {
        var pack = CastForCustomer().MailReadingPack;
        Assert.NotEmpty(pack.DraftText);
        // A target of 50 comes back as 200 once the draft is built.
        pack.TargetChars = 50;
        pack.BuildDraftCommand.Execute(null);
        Assert.Equal(200, pack.TargetChars);

        pack.Greeting = "{customerName} 様（{category}）";
        pack.SaveTemplatesCommand.Execute(null);
        // A new store on the same file reads back the saved greeting.
        Assert.Equal(pack.Greeting, new JsonMailTemplateStore(_factory.P("mail-templates.json")).Load().Greeting);
        pack.OutputFolder = _factory.P("mail");
        pack.ExportPdfCommand.Execute(null);
        var pdf = Assert.Single(Directory.GetFiles(_factory.P("mail"), "*.pdf"));
        Assert.Contains(pdf, pack.StatusMessage);
        var text = Pdf.PdfExporterTests.ReadPdf(pdf);
        // The placeholders are filled with the customer name and category. ReadPdf's NFKC turns
        // the full-width brackets into ASCII ones, and spaces are stripped before matching.
        Assert.Contains("サンプル花子様(総合)", text.Replace(" ", ""));
    }

    [Fact]
    public void ReportStudioKeepsOrderFlagsAndCustomChapter()
    {
        // A saved layout that names an unknown key and leaves chapters out.
        _factory.LayoutStore.Save(new ReportLayoutSettings([new("narrative", false), new("gone", true), new("overview", true)], [], "", ""));
        var studio = _factory.Create().ReportStudio;
        // Known keys keep their saved order, the unknown "gone" key is dropped, and the catalog
        // chapters missing from the save follow after them. An empty complete list leaves every
        // complete chapter enabled.
        Assert.Equal(["narrative", "overview", "board", "five-hexagram-map", "line-position-guide", "domain-reading"], studio.StandardChapters.Select(c => c.Key));
        Assert.False(studio.StandardChapters[0].IsEnabled);
        Assert.Equal(ReportLayoutCatalog.CompleteChapters.Count, studio.CompleteChapters.Count(c => c.IsEnabled));

        // Moving the first chapter down swaps narrative and overview.
        studio.MoveDownCommand.Execute(studio.StandardChapters[0]);
        studio.CompleteChapters[0].IsEnabled = false;
        studio.CustomChapterTitle = "ご相談の後で";
        studio.SaveCommand.Execute(null);
        // A new view model on the same store sees the saved order, the cleared flag and the title.
        var reopened = new ReportStudioViewModel(_factory.LayoutStore);
        Assert.Equal(["overview", "narrative"], reopened.StandardChapters.Take(2).Select(c => c.Key));
        Assert.False(reopened.CompleteChapters[0].IsEnabled);
        Assert.Equal("ご相談の後で", reopened.CustomChapterTitle);
    }
}
