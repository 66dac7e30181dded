using System;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

/// <summary>
/// A sticky-note popup on the PDF reader. Position and text are bindable/editable; persistence is
/// delegated to the owner's change callback (text debounced so typing doesn't
/// hit the repo per keystroke).
/// </summary>
public partial class PdfNoteViewModel : ObservableObject
{
    private readonly Action<PdfNoteViewModel> _onChanged;
    private readonly Action _onDelete;
    private readonly Avalonia.Threading.DispatcherTimer _debounce;

    [ObservableProperty] private double _pixelX;
    [ObservableProperty] private double _pixelY;
    [ObservableProperty] private string _text;
    private readonly string _color;

    public int AnnotationId { get; }
    public int PageIndex { get; }
    public IBrush Brush { get; }
    public string Color => _color;

    public PdfNoteViewModel(PdfAnnotation a, double pageWidthPx, double pageHeightPx,
        Action<PdfNoteViewModel> onChanged, Action onDelete)
    {
        AnnotationId = a.Id;
        PageIndex = a.PageIndex;
        _color = a.Color;
        _text = a.Text ?? string.Empty;
        // Stored positions are normalised 0..1 fractions of the page; for example NormX 0.25 on an
        // 800 px wide page gives 200 px. A missing value places the note at the page edge.
        _pixelX = (a.NormX ?? 0) * pageWidthPx;
        _pixelY = (a.NormY ?? 0) * pageHeightPx;
        _onChanged = onChanged;
        _onDelete = onDelete;
        Brush = new SolidColorBrush(PdfHighlightViewModel.ParseOr(a.Color, Colors.Khaki));
        // Each edit restarts this 600 ms timer, so the change callback runs once the user pauses
        // typing.
        _debounce = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _debounce.Tick += (_, _) =>
        {
            // Stopping before the callback makes a burst of edits save only once instead of
            // repeating every interval.
            _debounce.Stop();
            _onChanged(this);
        };
    }

    /// <summary>Persist the new position once a drag completes.</summary>
    public void CommitDrag()
    {
        // Stopping cancels any pending text save, since this call already persists the whole note
        // including its text.
        _debounce.Stop();
        _onChanged(this);
    }

    [RelayCommand]
    private void Delete() => _onDelete();

    partial void OnTextChanged(string value)
    {
        // Stop then Start resets the countdown to a full interval on every keystroke.
        _debounce.Stop();
        _debounce.Start();
    }
}
