using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Scrapbook.App.ViewModels;

/// <summary>One selectable colour swatch in the palette strip; a wrapper so the current selection can be tracked and highlighted.</summary>
public partial class PaletteSwatchViewModel : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    private readonly System.Action<string> _onSelect;

    public PaletteSwatchViewModel(string color, System.Action<string> onSelect)
    {
        Color = color;
        _onSelect = onSelect;
        // An unparsable colour string still yields a visible yellow brush, while Color keeps the
        // raw string passed to the select callback.
        Brush = new SolidColorBrush(PdfHighlightViewModel.ParseOr(color, Colors.Yellow));
    }

    public string Color { get; }
    public IBrush Brush { get; }
    /// <summary>
    /// Ring width is derived from IsSelected, so it raises no change notification by itself;
    /// OnIsSelectedChanged below re-raises it so the selected swatch's border redraws.
    /// </summary>
    public Avalonia.Thickness Ring => new Avalonia.Thickness(IsSelected ? 2 : 0);

    [RelayCommand]
    private void Select() => _onSelect(Color);

    partial void OnIsSelectedChanged(bool value) => OnPropertyChanged(nameof(Ring));
}
