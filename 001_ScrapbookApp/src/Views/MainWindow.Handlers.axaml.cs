/*
 * Ends a card resize on pointer release, defines the in-process data format for tree nodes, and
 * renders the notes preview when its timer fires.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Scrapbook.App.ViewModels;
using Scrapbook.Domain;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    private void OnCardResizeReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release with no resize in progress returns without marking the event handled.
        if (_resizeCard is null) return;
        _resizeCard.CommitGeometry();
        _resizeCard = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Tree nodes are carried as in-process data under this format name.
    /// </summary>
    private static readonly DataFormat<TreeNodeViewModel> TreeNodeFormat =
        DataFormat.CreateInProcessFormat<TreeNodeViewModel>("scrapbook-tree-node");

    private void OnNotesPreviewTimerTick(object? sender, EventArgs e)
    {
        // Stopping first makes each timer start yield one tick.
        _notesPreviewTimer.Stop();
        // Renders only when the tab at index 1 is selected; a null NotesTabs skips it.
        if (NotesTabs?.SelectedIndex == 1)
        {
            RenderNotesPreview();
        }
    }
}
