/*
 * Turns pointer gestures on page surfaces and note headers into annotation calls on the view
 * model, and renders a plain-text view of the pages. A page press records the page, the start
 * point and, for the draw tool, a stroke list, then captures the pointer. Moves update a highlight
 * or stroke preview. Release clears the previews, commits a note, highlight or drawing, and resets
 * the shared gesture fields. Note dragging keeps its own state and offsets the note by the
 * pointer's movement since the press. Selecting the second tab rebuilds the text view from words
 * and highlight ranges.
 */
using Avalonia.Collections;
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Scrapbook.App.ViewModels;
using Scrapbook.Pdf;

namespace Scrapbook.App.Views;

/// <summary>
/// The reader's page view. Each page is a grid that captures pointer gestures,
/// with its render at the bottom and highlight, ink and note layers above it.
/// With a tool selected, dragging (or clicking, for notes) annotates the page.
/// </summary>
public partial class PdfViewer : UserControl
{
    /// <summary>
    /// These are set only by a left-button press over a page grid and cleared by ResetGesture. The
    /// move and release handlers ignore input unless _gestureActive is set.
    /// </summary>
    private PdfPageViewModel? _gesturePage;
    private Point _gestureStart;
    private bool _gestureActive;
    /// <summary>
    /// This is non-null only during a draw gesture. It starts with the press point, so [^1] in the
    /// move handler always has an element.
    /// </summary>
    private List<Point>? _strokePoints;

    private PdfNoteViewModel? _dragNote;
    /// <summary>
    /// Drag positions are taken relative to this viewer, not the note, so moving the note does not
    /// shift the frame the delta is measured in.
    /// </summary>
    private Point _dragPointerStart;
    /// <summary>
    /// The note's position at the press. Each move sets the position to this origin plus the total
    /// pointer delta instead of adding up per-move deltas.
    /// </summary>
    private double _dragNoteX0, _dragNoteY0;

    public PdfViewer()
    {
        InitializeComponent();
    }

    private PdfViewerViewModel? Vm => DataContext as PdfViewerViewModel;

    // ------------------ gesture capture (exactly one surface per page) -------

    private void OnPagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Grid surface || surface.DataContext is not PdfPageViewModel page || Vm == null)
        {
            return;
        }
        var p = e.GetCurrentPoint(surface);
        if (!p.Properties.IsLeftButtonPressed)
        {
            return;
        }
        _gesturePage = page;
        _gestureStart = p.Position;
        _gestureActive = true;
        // Only the draw tool collects points. Other tools leave this null, and the move and
        // release handlers check for that.
        _strokePoints = Vm.Tool == PdfTool.Draw ? new List<Point> { p.Position } : null;
        // Capture sends the later move and release events to this surface even after the pointer
        // leaves the page.
        e.Pointer.Capture(surface);
    }

    private void OnPagePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_gestureActive || _gesturePage == null || Vm == null || sender is not Grid surface)
        {
            return;
        }
        var p = e.GetPosition(surface);

        switch (Vm.Tool)
        {
            case PdfTool.Highlight:
                // Both ends are resolved again on every move. If either point is not over a word,
                // the previous preview stays.
                var from = _gesturePage.WordIndexAt(_gestureStart.X, _gestureStart.Y);
                var to = _gesturePage.WordIndexAt(p.X, p.Y);
                if (from != null && to != null)
                {
                    Vm.UpdateHighlightPreview(_gesturePage.PageIndex, from.Value, to.Value);
                }
                break;
            case PdfTool.Draw:
                if (_strokePoints != null)
                {
                    var last = _strokePoints[^1];
                    // Thin the stroke so long drags do not carry thousands of points.
                    if ((p.X - last.X) * (p.X - last.X) + (p.Y - last.Y) * (p.Y - last.Y) >= 4)
                    {
                        _strokePoints.Add(p);
                    }
                    // The preview refreshes on every move, even when the new point was thinned
                    // away.
                    Vm.ShowDrawingPreview(_gesturePage.PageIndex, _strokePoints);
                }
                break;
        }
    }

    private void OnPagePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_gestureActive || sender is not Grid surface || _gesturePage == null || Vm == null)
        {
            ResetGesture(e);
            return;
        }
        var p = e.GetPosition(surface);
        var page = _gesturePage;

        // The previews are cleared for every tool before the commit, so a committed highlight or
        // drawing replaces its preview.
        Vm.ClearHighlightPreview(page.PageIndex);
        Vm.ClearDrawingPreview(page.PageIndex);

        switch (Vm.Tool)
        {
            case PdfTool.Note:
                // The note goes at the press point, not the release point, however far the pointer
                // moved.
                Vm.AddNoteAtPixel(page.PageIndex, _gestureStart.X, _gestureStart.Y);
                break;
            case PdfTool.Highlight:
                var dx = p.X - _gestureStart.X;
                var dy = p.Y - _gestureStart.Y;
                // A squared distance under 16 means a drag shorter than 4 pixels adds no
                // highlight. For example, dx=3 and dy=2 give 13, which is ignored.
                if (dx * dx + dy * dy >= 16)
                {
                    var from = page.WordIndexAt(_gestureStart.X, _gestureStart.Y);
                    var to = page.WordIndexAt(p.X, p.Y);
                    if (from != null && to != null)
                    {
                        Vm.AddHighlight(page.PageIndex, from.Value, to.Value);
                    }
                }
                break;
            case PdfTool.Draw:
                if (_strokePoints != null)
                {
                    // Close the stroke at the release point.
                    if (_strokePoints[^1] != p)
                    {
                        _strokePoints.Add(p);
                    }
                    // A click without movement passes a one-point stroke, because the release
                    // point equals the press point and is not added again.
                    Vm.AddDrawing(page.PageIndex, _strokePoints);
                }
                break;
        }

        ResetGesture(e);
    }

    /// <summary>
    /// This also runs for releases with no active gesture, so any capture is always released.
    /// </summary>
    private void ResetGesture(PointerEventArgs e)
    {
        if (_gesturePage != null)
        {
            Vm?.ClearHighlightPreview(_gesturePage.PageIndex);
            Vm?.ClearDrawingPreview(_gesturePage.PageIndex);
        }
        e.Pointer.Capture(null);
        _gestureActive = false;
        _gesturePage = null;
        _strokePoints = null;
    }

    // ------------------ post-it dragging -------------------------------------

    private void OnNotePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control || control.DataContext is not PdfNoteViewModel note)
        {
            return;
        }
        // Press on the note's header starts a drag. Marking the event handled
        // keeps the page surface from treating it as a new note click.
        var p = e.GetCurrentPoint(this);
        if (!p.Properties.IsLeftButtonPressed)
        {
            return;
        }
        _dragNote = note;
        _dragPointerStart = p.Position;
        _dragNoteX0 = note.PixelX;
        _dragNoteY0 = note.PixelY;
        // The event is marked handled, which keeps the page surface's press handler from also
        // starting a gesture.
        e.Pointer.Capture(control);
        e.Handled = true;
    }

    private void OnNotePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragNote == null)
        {
            return;
        }
        var p = e.GetPosition(this);
        // For example, a note at (100,50), a press at (200,200) and the pointer at (230,190) move
        // the note to (130,40).
        _dragNote.PixelX = _dragNoteX0 + (p.X - _dragPointerStart.X);
        _dragNote.PixelY = _dragNoteY0 + (p.Y - _dragPointerStart.Y);
        e.Handled = true;
    }

    private void OnNotePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragNote == null)
        {
            return;
        }
        // CommitDrag runs once, at release. Moves only change PixelX and PixelY.
        _dragNote.CommitDrag();
        _dragNote = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    // ------------------ text tab ---------------------------------------------

    private void OnTabChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Index 1 is the text tab. The view is rebuilt on each selection, so it shows highlights
        // added since the last build.
        if (sender is TabControl { SelectedIndex: 1 })
        {
            BuildTextView();
        }
    }

    /// <summary>
    /// Builds one SelectableTextBlock per page so the reader can select and copy
    /// the extracted text.
    /// </summary>
    private void BuildTextView()
    {
        if (Vm == null || TextHost == null)
        {
            return;
        }
        TextHost.Children.Clear();

        // Build a per-page index -> brush map so highlighted words are shaded
        // in the text view too.
        foreach (var page in Vm.Pages)
        {
            var shading = new Dictionary<int, IBrush>();
            foreach (var r in page.Ranges)
            {
                // An unparsable colour falls back to yellow, and 0.55 is the brush opacity.
                var brush = new SolidColorBrush(PdfHighlightViewModel.ParseOr(r.Color, Colors.Yellow), 0.55);
                // Ranges include both ends and are clipped to the word count. Where ranges
                // overlap, a later range overwrites the earlier shading.
                for (var i = r.Start; i <= r.End && i < page.Words.Count; i++)
                {
                    shading[i] = brush;
                }
            }

            var block = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
            double? lastY = null;
            for (var i = 0; i < page.Words.Count; i++)
            {
                var w = page.Words[i];
                double y = w.NormY + w.NormHeight / 2;
                // A break is added when a word's vertical centre differs from the previous word's
                // by more than 60% of its height. For example, with height 0.02, centres 0.100 and
                // 0.115 differ by 0.015, which exceeds 0.012.
                if (lastY != null && Math.Abs(y - lastY.Value) > w.NormHeight * 0.6)
                {
                    block.Inlines!.Add(new LineBreak());
                }
                lastY = y;
                // Each word carries a trailing space, so a shaded run also shades the space after
                // the word.
                var run = new Run(w.Text + " ");
                if (shading.TryGetValue(i, out var brush))
                {
                    run.Background = brush;
                }
                block.Inlines!.Add(run);
            }
            TextHost.Children.Add(block);
        }

        // The count is zero only when Pages is empty. A page with no words still adds an empty
        // block.
        if (TextHost.Children.Count == 0)
        {
            TextHost.Children.Add(new TextBlock { Text = "(no extractable text)", Opacity = 0.6 });
        }
    }
}
