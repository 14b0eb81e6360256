/*
 * Round-trips the three JSON operation stores through temporary folders: report layout,
 * per-customer cockpit notes and mail templates. Each test writes through one store and reads
 * back, sometimes through a fresh instance on the same path to show the data reached disk. It then
 * checks the fallback for a missing or broken file: null for an absent layout, an empty list for
 * unreadable notes, and the default set for a broken template file.
 */
using ZhouyiPro.Application.Operations;

namespace ZhouyiPro.Tests.Operations;

public class StoresTests
{
    [Fact]
    public void ReportLayoutIsSavedAndReadBack()
    {
        var dir = TestReadings.TempDir();
        // The path sits under a "sub" folder that does not exist yet, so Save has to create it;
        // Load before any Save returns null instead of throwing.
        var store = new JsonReportLayoutStore(Path.Combine(dir, "sub", "report-layout.json"));
        Assert.Null(store.Load());

        var layout = ReportLayoutCatalog.CreateDefault();
        Assert.Equal(ReportLayoutCatalog.StandardChapters.Select(c => c.Key), layout.StandardChapters.Select(c => c.Key));
        Assert.All(layout.CompleteChapters, c => Assert.True(c.Enabled));
        // Reversing the order and disabling only "board" makes both chapter order and each Enabled
        // flag visible in the round trip.
        var edited = layout with { StandardChapters = layout.StandardChapters.Reverse().Select(c => c with { Enabled = c.Key != "board" }).ToList(), CustomChapterTitle = "追記" };
        store.Save(edited);

        var loaded = store.Load()!;
        Assert.Equal(edited.StandardChapters, loaded.StandardChapters);
        Assert.Equal("追記", loaded.CustomChapterTitle);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void CockpitNotesAreAppendedUpdatedAndDeletedPerCustomer()
    {
        var dir = TestReadings.TempDir();
        var path = Path.Combine(dir, "cockpit-notes.json");
        var store = new JsonCockpitNoteStore(path);
        var first = new CockpitNoteEntry(DateTimeOffset.Now, "総合", 90, "最初のメモ", "e1");

        store.Append("C1", first);
        store.Append("C1", first with { EntryId = "e2", Text = "二つ目" });
        store.Append("C2", first with { EntryId = "e3" });
        // Update finds the note by EntryId "e1" and replaces its text. Delete then drops "e2", so
        // C1 ends with the single rewritten note and C2 keeps its own.
        store.Update("C1", first with { Text = "書き直し" });
        store.Delete("C1", "e2");

        var reopened = new JsonCockpitNoteStore(path);
        Assert.Equal(new[] { "書き直し" }, reopened.Load("C1").Select(n => n.Text));
        Assert.Single(reopened.Load("C2"));
        Assert.Empty(reopened.Load("C3"));
        // Once the file holds invalid JSON, the same instance returns an empty list for C1 rather
        // than throwing, so it reads the file again on each Load.
        File.WriteAllText(path, "not json");
        Assert.Empty(reopened.Load("C1"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void MailTemplatesFallBackToDefaultsAndRoundTrip()
    {
        var dir = TestReadings.TempDir();
        var path = Path.Combine(dir, "sub", "mail-templates.json");
        var store = new JsonMailTemplateStore(path);
        Assert.Equal(MailTemplateSet.Default, store.Load());

        var edited = MailTemplateSet.Default with { Greeting = "{customerName} 様　こんにちは" };
        store.Save(edited);
        Assert.Equal(edited, new JsonMailTemplateStore(path).Load());

        File.WriteAllText(path, "{ broken");
        Assert.Equal(MailTemplateSet.Default, store.Load());
        Directory.Delete(dir, true);
    }
}
