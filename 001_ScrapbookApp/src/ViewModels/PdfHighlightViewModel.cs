using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Scrapbook.App.ViewModels;

/// <summary>A rendered highlight rectangle on the PDF reader overlay. Coordinates are in
/// rendered-image pixels.</summary>
public partial class PdfHighlightViewModel : ObservableObject
{
    private readonly System.Action _onDelete;

    public int AnnotationId { get; }
    public double PixelX { get; }
    public double PixelY { get; }
    public double PixelWidth { get; }
    public double PixelHeight { get; }
    public IBrush Brush { get; }

    public PdfHighlightViewModel(int annotationId, double x, double y, double w, double h, string color, System.Action onDelete)
    {
        AnnotationId = annotationId;
        PixelX = x;
        PixelY = y;
        PixelWidth = w;
        PixelHeight = h;
        _onDelete = onDelete;
        // Opacity 0.55 keeps the page text under the highlight readable; a bad colour falls back
        // to yellow.
        Brush = new SolidColorBrush(ParseOr(color, Colors.Yellow), 0.55);
    }

    [RelayCommand]
    private void Delete() => _onDelete();

    /// <summary>Parse a #rrggbb / #aarrggbb colour, returning <paramref name="fallback"/> for empty/garbage input.</summary>
    internal static Color ParseOr(string? hex, Color fallback)
        => Color.TryParse(hex, out var c) ? c : fallback;
}
