using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

/// <summary>One choosable item type in the collection's default-type popup.</summary>
public partial class DefaultTypeChoiceViewModel : ObservableObject
{
    private readonly System.Action _apply;

    public DefaultTypeChoiceViewModel(ItemType type, bool isSelected, System.Action apply)
    {
        Type = type;
        IsSelected = isSelected;
        // The label is the enum member's name as written.
        Name = type.ToString();
        _apply = apply;
    }

    public ItemType Type { get; }

    public string Name { get; }

    public bool IsSelected { get; }

    /// <summary>A tick for the chosen type, blank otherwise.</summary>
    public string Tick => IsSelected ? "✓" : string.Empty;

    /// <summary>
    /// The command only runs the supplied callback; it does not change IsSelected here, since that
    /// is fixed at construction.
    /// </summary>
    [RelayCommand]
    private void Apply() => _apply();
}
