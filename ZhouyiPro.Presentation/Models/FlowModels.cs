/*
 * Observable wrappers for client choices and hexagram line entries, so bound views update when a
 * selection flag or a chosen line value changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZhouyiPro.Presentation.Models;

public sealed partial class SelectableMember : ObservableObject
{
    public SelectableMember(CustomerListItem customer)
    {
        Customer = customer;
    }

    public CustomerListItem Customer { get; }
    public string DisplayName => Customer.DisplayName;

    /// <summary>
    /// Generates a notifying IsSelected property.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}

public sealed partial class ManualLineEntry : ObservableObject
{
    public ManualLineEntry(int position, string positionLabel, int selectedValue = 7)
    {
        Position = position;
        PositionLabel = positionLabel;
        // Setting the field directly skips change notification during construction.
        _selectedValue = selectedValue;
    }

    public int Position { get; }
    public string PositionLabel { get; }

    [ObservableProperty]
    private int _selectedValue;
}
