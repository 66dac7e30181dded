using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Scrapbook.App.ViewModels;

/// <summary>
/// A sticky note pinned to a captured link page. The position is kept as fractions of the page
/// (<see cref="NormX"/>, <see cref="NormY"/>) and turned into pixels by <see cref="ApplyLayout"/>
/// whenever the page's size is known; persistence is delegated to the owner's change callback
/// (text debounced so typing doesn't hit the repo per keystroke).
/// </summary>
public partial class LinkNoteViewModel : ObservableObject
{
    // The owner stores every link note in this colour, so the note shows it too.
    private static readonly IBrush NoteBrush = new SolidColorBrush(Color.Parse("#FFF59D"));

    private readonly Action<LinkNoteViewModel> _onChanged;
    private readonly Action<LinkNoteViewModel> _onDelete;
    private readonly Avalonia.Threading.DispatcherTimer _debounce;

    [ObservableProperty] private double _pixelX;
    [ObservableProperty] private double _pixelY;
    [ObservableProperty] private string _text;

    public int AnnotationId { get; }

    /// <summary>Horizontal position as a 0..1 fraction of the page width.</summary>
    public double NormX { get; set; }

    /// <summary>Vertical position as a 0..1 fraction of the page height.</summary>
    public double NormY { get; set; }

    public IBrush Brush => NoteBrush;

    public LinkNoteViewModel(int annotationId, double normX, double normY, string text,
        Action<LinkNoteViewModel> onChanged, Action<LinkNoteViewModel> onDelete)
    {
        AnnotationId = annotationId;
        NormX = normX;
        NormY = normY;
        _text = text;
        _onChanged = onChanged;
        _onDelete = onDelete;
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

    /// <summary>
    /// Places the note on a page of the given size: NormX 0.25 on an 800 px wide page gives 200 px.
    /// </summary>
    public void ApplyLayout(double pageWidth, double pageHeight)
    {
        PixelX = NormX * pageWidth;
        PixelY = NormY * pageHeight;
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
    private void Delete()
    {
        // A pending text save would otherwise write to the note after it is gone.
        _debounce.Stop();
        _onDelete(this);
    }

    partial void OnTextChanged(string value)
    {
        // Stop then Start resets the countdown to a full interval on every keystroke.
        _debounce.Stop();
        _debounce.Start();
    }
}
