/*
 * The report studio: the chapters of the standard and the complete report, in the saved order
 * with their on/off flags, and one free chapter (title and body). Chapters the catalog gained after
 * the layout was saved are appended, switched on, the way the PDF exporter treats them; saved keys
 * the catalog no longer knows are dropped. Save writes the layout the PDF exporter reads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZhouyiPro.Application.Operations;

namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>鑑定書スタジオ（章の並び順・表示の有無・自由記入の章）。</summary>
public sealed partial class ReportStudioViewModel : ObservableObject
{
    private readonly IReportLayoutStore _store;

    public ReportStudioViewModel(IReportLayoutStore store)
    {
        _store = store;
        var saved = store.Load() ?? ReportLayoutCatalog.CreateDefault();
        StandardChapters = BuildItems(ReportLayoutCatalog.StandardChapters, saved.StandardChapters);
        CompleteChapters = BuildItems(ReportLayoutCatalog.CompleteChapters, saved.CompleteChapters);
        _customChapterTitle = saved.CustomChapterTitle;
        _customChapterBody = saved.CustomChapterBody;
    }

    /// <summary>標準鑑定書の章（表示順）。</summary>
    public ObservableCollection<ReportChapterItem> StandardChapters { get; }

    /// <summary>完全鑑定書の章（表示順）。</summary>
    public ObservableCollection<ReportChapterItem> CompleteChapters { get; }

    [ObservableProperty] private string _customChapterTitle;
    [ObservableProperty] private string _customChapterBody;
    [ObservableProperty] private string _statusMessage = "章の順序と表示を整え、「保存」を押してください。";

    private static ObservableCollection<ReportChapterItem> BuildItems(IReadOnlyList<ReportChapterInfo> catalog, IReadOnlyList<ReportChapterSetting> saved)
    {
        var byKey = catalog.ToDictionary(c => c.Key);
        var items = new ObservableCollection<ReportChapterItem>();
        foreach (var s in saved.Concat(catalog.Select(c => new ReportChapterSetting(c.Key, true))))
        {
            if (byKey.Remove(s.Key, out var c))
            {
                items.Add(new ReportChapterItem(c.Key, c.DisplayName, c.Description, s.Enabled));
            }
        }
        return items;
    }

    [RelayCommand]
    private void MoveUp(ReportChapterItem item) => Move(item, -1);

    [RelayCommand]
    private void MoveDown(ReportChapterItem item) => Move(item, 1);

    private void Move(ReportChapterItem item, int step)
    {
        var list = StandardChapters.Contains(item) ? StandardChapters : CompleteChapters;
        var from = list.IndexOf(item);
        if (from >= 0 && from + step >= 0 && from + step < list.Count)
        {
            list.Move(from, from + step);
        }
    }

    [RelayCommand]
    private void Save()
    {
        static IReadOnlyList<ReportChapterSetting> Settings(IEnumerable<ReportChapterItem> items) =>
            [.. items.Select(i => new ReportChapterSetting(i.Key, i.IsEnabled))];
        _store.Save(new ReportLayoutSettings(Settings(StandardChapters), Settings(CompleteChapters), CustomChapterTitle.Trim(), CustomChapterBody.Trim()));
        StatusMessage = "鑑定書の章構成を保存しました。次のPDF出力から反映されます。";
    }
}
