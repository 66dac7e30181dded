using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Scrapbook.App.ViewModels;

/// <summary>A freehand ink path rendered over a PDF page as a <see cref="Avalonia.Controls.Shapes.Polyline"/>. Geometry is in page-pixel space.</summary>
public partial class PdfDrawingViewModel : ObservableObject
{
    private readonly System.Action _onDelete;

    public int AnnotationId { get; }
    public List<Point> Points { get; }
    public IBrush Stroke { get; }
    public double Thickness { get; } = 2.5;

    public PdfDrawingViewModel(int annotationId, List<Point> pixelPoints, string color, System.Action onDelete)
    {
        AnnotationId = annotationId;
        // The caller's list is kept by reference, not copied; the polyline renders whatever points
        // it holds.
        Points = pixelPoints;
        _onDelete = onDelete;
        // Ink falls back to red when the colour cannot be parsed.
        Stroke = new SolidColorBrush(PdfHighlightViewModel.ParseOr(color, Colors.Red));
    }

    [RelayCommand]
    private void Delete() => _onDelete();
}
