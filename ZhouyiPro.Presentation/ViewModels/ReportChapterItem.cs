/*
 * Holds one report chapter row. Only its enabled flag can change and notify the view; a fixed row
 * reports CanEdit false and is drawn at 0.6 opacity.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZhouyiPro.Application.Readings;

namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>
/// 帳票の章の選択行。
/// 固定の章は編集できない。
/// </summary>
public sealed partial class ReportChapterItem : ObservableObject
{
    public ReportChapterItem(string key, string displayName, string description, bool isEnabled, bool isFixed = false)
    {
        Key = key;
        DisplayName = displayName;
        Description = description;
        // Assigning the field directly sets the initial state without raising a change
        // notification.
        _isEnabled = isEnabled;
        IsFixed = isFixed;
    }

    public string Key { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public bool IsFixed { get; }

    [ObservableProperty] private bool _isEnabled;

    public bool CanEdit => !IsFixed;
    public double RowOpacity => IsFixed ? 0.6 : 1.0;
}
