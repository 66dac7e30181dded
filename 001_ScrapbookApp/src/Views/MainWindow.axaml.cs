/*
 * Restores and saves the window size, maximised state and three column widths, and turns raw
 * pointer and drag-drop events into calls on MainWindowViewModel. Several separate gestures keep
 * their own state in fields: dragging notebook or section nodes in the library tree, dropping
 * files anywhere on the window, resizing the notes pane, moving link notes over a page, and moving
 * or resizing cards. Each gesture records the pointer position and the item's original values on
 * press, sets new values from the pointer delta on move, and clears its state on release, which
 * for link notes and cards also commits the change. The notes editor gets formatting buttons
 * backed by MarkdownEditing and a preview built by MarkdownRenderer. The view model's
 * ScrollChildIntoView event is unsubscribed and resubscribed whenever the DataContext changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;
using Scrapbook.Data;
using Scrapbook.Domain;
using Avalonia;
using Avalonia.Platform.Storage;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// True while the notes grip holds the pointer; the start Y and start height are the reference
    /// for every move's delta.
    /// </summary>
    private bool _notesResizing;
    private double _notesStartY;
    private double _notesStartHeight;
    /// <summary>
    /// Each text change stops and restarts this timer, so its Tick only fires once typing has
    /// paused for 300 ms.
    /// </summary>
    private readonly DispatcherTimer _notesPreviewTimer;
    /// <summary>
    /// The pressed event is kept because DoDragDropAsync needs the originating pointer event; it is
    /// cleared when a drag starts or on a press that cannot drag.
    /// </summary>
    private PointerPressedEventArgs? _dragPress;
    private TreeNodeViewModel? _dragNode;
    private Point _dragStart;
    /// <summary>
    /// Link note under drag, with the window-relative pointer position and the note's pixel
    /// position taken at press.
    /// </summary>
    private LinkNoteViewModel? _dragLinkNote;
    private Point _dragLinkPointerStart;
    private double _dragLinkNoteX0;
    private double _dragLinkNoteY0;
    private bool _linkLayoutHooked;
    /// <summary>
    /// View model currently subscribed to, so the handler can be removed from it when the
    /// DataContext changes.
    /// </summary>
    private MainWindowViewModel? _wiredVm;
    /// <summary>
    /// Move and resize share _cardPointerStart; X0 and Y0 belong to the move gesture, W0 and H0 to
    /// the resize gesture.
    /// </summary>
    private ScrapbookCardViewModel? _dragCard;
    private ScrapbookCardViewModel? _resizeCard;
    private Point _cardPointerStart;
    private double _cardX0;
    private double _cardY0;
    private double _cardW0;
    private double _cardH0;

    public MainWindow()
    {
        InitializeComponent();
        AttachTemplates();

        // Restore remembered window size/state.
        var ui = UiSettingsService.Load();
        // The pattern is false for null and for small stored values, so the XAML size stays; a
        // saved width of 150 is ignored.
        if (ui.WindowWidth is > 200) Width = ui.WindowWidth.Value;
        if (ui.WindowHeight is > 200) Height = ui.WindowHeight.Value;
        if (ui.WindowMaximized) WindowState = WindowState.Maximized;
        ApplyColumnWeights(ui.ColumnWeights);
        NotesGrip.Cursor = new Cursor(StandardCursorType.SizeNorthSouth);

        // Drag nodes onto notebooks / between containers to reorder.
        DragDrop.AddDragOverHandler(LibraryTree, OnTreeDragOver);
        DragDrop.AddDropHandler(LibraryTree, OnTreeDrop);
        // Drag events only bubble; taking handled ones too lets the window see file drags over any
        // child control, so files can be dropped anywhere.
        AddHandler(DragDrop.DragOverEvent, OnWindowDragOver, RoutingStrategies.Bubble, true);
        AddHandler(DragDrop.DropEvent, OnWindowDrop, RoutingStrategies.Bubble, true);
        Closing += OnClosing;
        DataContextChanged += OnDataContextChanged;

        _notesPreviewTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300),
        };
        _notesPreviewTimer.Tick += OnNotesPreviewTimerTick;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The old view model is unsubscribed first so it no longer scrolls this window after being
        // replaced.
        if (_wiredVm is not null)
        {
            _wiredVm.ScrollChildIntoView -= OnScrollChildIntoView;
        }

        _wiredVm = DataContext as MainWindowViewModel;
        if (_wiredVm is not null)
        {
            _wiredVm.ScrollChildIntoView += OnScrollChildIntoView;
        }
    }

    private void OnLinkHighlight(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || LinkViewHost is null)
        {
            return;
        }

        // Selection is held per block, so every SelectableTextBlock in the link view is checked.
        var selectable = LinkViewHost.GetVisualDescendants()
            .OfType<SelectableTextBlock>();

        foreach (var tb in selectable)
        {
            var selected = tb.SelectedText;
            if (string.IsNullOrEmpty(selected))
            {
                continue;
            }

            // Tag holds the block's index on the page (HtmlRenderer.RenderSelectable), so only blocks
            // that carry it can be highlighted. The first block with a selection wins.
            if (tb.Tag is int block)
            {
                // A backwards selection has SelectionEnd before SelectionStart, so the lower index
                // is taken; selecting from 12 back to 5 gives 5.
                var local = Math.Min(tb.SelectionStart, tb.SelectionEnd);
                vm.ToggleLinkHighlight(block, local, selected);
                return;
            }
        }

        // Reached when no block has a selection, or no block with a selection carries an int Tag.
        vm.Status = "Select some text on the page first, then click Highlight.";
    }

    private void OnScrollChildIntoView(bool isForm, double x, double y)
    {
        // Posted at Background priority so the offset is set after higher-priority work such as
        // layout has run.
        Dispatcher.UIThread.Post(() =>
        {
            var sv = isForm ? FormScroll : PageScroll;
            if (sv is null)
            {
                return;
            }

            // Leaves a 40-pixel margin above and to the left of the target, clamped at 0: a child
            // at (25, 300) scrolls to (0, 260).
            sv.Offset = new Vector(Math.Max(0, x - 40), Math.Max(0, y - 40));
        }, DispatcherPriority.Background);
    }

    private void ApplyColumnWeights(double[]? w)
    {
        // Weights go to columns 0, 2 and 4 only; a null or short array, or any non-positive
        // weight, keeps the XAML widths.
        if (w is null || w.Length < 3 || ContentGrid.ColumnDefinitions.Count < 5)
        {
            return;
        }

        if (w[0] <= 0 || w[1] <= 0 || w[2] <= 0)
        {
            return;
        }

        ContentGrid.ColumnDefinitions[0].Width = new GridLength(w[0], GridUnitType.Star);
        ContentGrid.ColumnDefinitions[2].Width = new GridLength(w[1], GridUnitType.Star);
        ContentGrid.ColumnDefinitions[4].Width = new GridLength(w[2], GridUnitType.Star);
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Settings are reloaded so the fields this method does not set are saved back unchanged.
        var ui = UiSettingsService.Load();
        // Size is recorded only in the Normal state, so a maximised or minimised window does not
        // overwrite the remembered size.
        if (WindowState == WindowState.Normal)
        {
            ui.WindowWidth = Width;
            ui.WindowHeight = Height;
        }

        ui.WindowMaximized = WindowState == WindowState.Maximized;

        if (ContentGrid.ColumnDefinitions.Count >= 5)
        {
            var cols = ContentGrid.ColumnDefinitions;
            // Pixel widths are stored as star weights, so only their ratio matters: 300, 600 and
            // 300 restore as 1:2:1 at any window width.
            var a = cols[0].ActualWidth;
            var b = cols[2].ActualWidth;
            var c = cols[4].ActualWidth;
            if (a > 0 && b > 0 && c > 0)
            {
                ui.ColumnWeights = new[] { a, b, c };
            }
        }

        UiSettingsService.Save(ui);
    }

    private void OnTreePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(LibraryTree);
        // Any press without the left button cancels a pending tree drag.
        if (!point.Properties.IsLeftButtonPressed)
        {
            _dragNode = null;
            _dragPress = null;
            return;
        }

        // Only notebook and section nodes can be dragged; a press anywhere else clears the pending
        // state.
        if (e.Source is Control { DataContext: TreeNodeViewModel node } &&
            (node is NotebookNodeViewModel or SectionNodeViewModel))
        {
            _dragNode = node;
            _dragPress = e;
            _dragStart = e.GetPosition(this);
        }
        else
        {
            _dragNode = null;
            _dragPress = null;
        }
    }

    private async void OnTreePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragNode is null || _dragPress is null ||
            !e.GetCurrentPoint(LibraryTree).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var pt = e.GetPosition(this);
        // The pointer must move at least 6 pixels on one axis before a drag starts, so ordinary
        // clicks still select.
        if (Math.Abs(pt.X - _dragStart.X) < 6 && Math.Abs(pt.Y - _dragStart.Y) < 6)
        {
            return;
        }

        // Pending state is cleared before awaiting, so pointer moves during the drag do not start
        // a second one.
        var node = _dragNode;
        var press = _dragPress;
        _dragNode = null;
        _dragPress = null;

        var data = new DataTransfer();
        data.Add(DataTransferItem.Create(TreeNodeFormat, node));
        await DragDrop.DoDragDropAsync(press!, data, DragDropEffects.Move);
    }

    private void OnTreeDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.DataTransfer.Contains(TreeNodeFormat)
            ? DragDropEffects.Move
            : DragDropEffects.None;
    }

    private void OnTreeDrop(object? sender, DragEventArgs e)
    {
        // The target is the node under the drop point, read from the DataContext of the element
        // hit; drops on anything else are ignored.
        if (DataContext is not MainWindowViewModel vm ||
            e.DataTransfer.TryGetValue(TreeNodeFormat) is not { } source ||
            e.Source is not Control { DataContext: TreeNodeViewModel target })
        {
            return;
        }

        vm.ReorderByDrop(source, target);
    }

    private void OnWindowDragOver(object? sender, DragEventArgs e)
    {
        // DragEffects is left alone for other data, so the Move effect set over the tree stays as
        // the event bubbles to the window.
        if (e.DataTransfer.Contains(DataFormat.File))
        {
            e.DragEffects = DragDropEffects.Copy;
        }
    }

    private async void OnWindowDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm ||
            !e.DataTransfer.Contains(DataFormat.File))
        {
            return;
        }

        var items = e.DataTransfer.TryGetFiles();
        if (items is null)
        {
            return;
        }

        var paths = new List<string>();
        foreach (var item in items)
        {
            // Items with no local path are skipped; if none remain, the drop is left unhandled and
            // nothing is imported.
            var path = item.TryGetLocalPath();
            if (!string.IsNullOrEmpty(path))
            {
                paths.Add(path);
            }
        }

        if (paths.Count == 0)
        {
            return;
        }

        // The event is marked handled before the import is awaited.
        e.Handled = true;
        await vm.ImportDroppedFilesAsync(paths);
    }

    private void OnNotesGripPressed(object? sender, PointerPressedEventArgs e)
    {
        // Capturing the grip keeps move and release events coming even when the pointer leaves it.
        if (DataContext is MainWindowViewModel vm && vm.Editor is { } editor)
        {
            _notesResizing = true;
            _notesStartY = e.GetPosition(this).Y;
            _notesStartHeight = editor.NotesHeight;
            e.Pointer.Capture(sender as IInputElement);
        }
    }

    private void OnNotesGripMoved(object? sender, PointerEventArgs e)
    {
        if (_notesResizing && DataContext is MainWindowViewModel vm && vm.Editor is { } editor)
        {
            var delta = e.GetPosition(this).Y - _notesStartY;
            // Height follows the vertical delta from press, clamped to 60..2000: from 200,
            // dragging up 180 gives 60, not 20.
            editor.NotesHeight = Math.Clamp(_notesStartHeight + delta, 60, 2000);
        }
    }

    private void OnNotesGripReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_notesResizing)
        {
            return;
        }

        _notesResizing = false;
        // The height is persisted once, on release, not on every move.
        e.Pointer.Capture(null);
        (DataContext as MainWindowViewModel)?.PersistNotesHeight();
    }

    private void OnNotesSourceTextChanged(object? sender, TextChangedEventArgs e)
    {
        _notesPreviewTimer.Stop();
        _notesPreviewTimer.Start();
    }

    private void OnNotesTabChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Index 1 is rendered as soon as it is selected, without waiting for the timer.
        if (sender is TabControl { SelectedIndex: 1 })
        {
            RenderNotesPreview();
        }
    }

    private void RenderNotesPreview()
    {
        if (NotesPreviewHost is null || DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        NotesPreviewHost.Children.Clear();
        NotesPreviewHost.Children.Add(
            MarkdownRenderer.Render(vm.Editor?.ContentText, vm.LibraryRoot));
    }

    private void OnNotesFormat(object? sender, RoutedEventArgs e)
    {
        // The command comes from the sender's Tag; an unknown tag does nothing.
        if (NotesSource is null || (sender as Control)?.Tag is not string cmd)
        {
            return;
        }

        switch (cmd)
        {
            case "bold":
                WrapSelection("**", "**", "bold");
                break;
            case "italic":
                WrapSelection("*", "*", "italic");
                break;
            case "code":
                WrapSelection("`", "`", "code");
                break;
            case "heading":
                PrefixLines("# ");
                break;
            case "ul":
                PrefixLines("- ");
                break;
            case "ol":
                PrefixLines(string.Empty, ordered: true);
                break;
            case "quote":
                PrefixLines("> ");
                break;
            case "link":
                InsertLink();
                break;
        }
    }

    private async void OnNotesInsertImage(object? sender, RoutedEventArgs e)
    {
        if (NotesSource is null ||
            DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        var rel = await vm.PickAndStoreNoteImageAsync();
        if (rel is null)
        {
            return;
        }

        var text = NotesSource.Text ?? string.Empty;
        // The image snippet goes in at the caret, clamped to the text length, without replacing
        // any selection; its alt text is the file stem, so images/cat.png gives
        // ![cat](images/cat.png).
        var caret = Math.Clamp(NotesSource.CaretIndex, 0, text.Length);
        var stem = Path.GetFileNameWithoutExtension(rel);
        var snippet = $"![{stem}]({rel})";

        NotesSource.Text = text.Insert(caret, snippet);
        // The caret is placed right after the inserted snippet.
        NotesSource.CaretIndex = caret + snippet.Length;
        NotesSource.Focus();
    }

    private void WrapSelection(string prefix, string suffix, string placeholder)
    {
        // The null-forgiving operator relies on OnNotesFormat having returned when NotesSource is
        // null; PrefixLines and InsertLink rely on the same check.
        var box = NotesSource!;
        var result = MarkdownEditing.Wrap(
            box.Text, box.SelectionStart, box.SelectionEnd, prefix, suffix, placeholder);
        // Text is set before the selection so the new indexes refer to the new text.
        box.Text = result.Text;
        box.SelectionStart = result.SelectionStart;
        box.SelectionEnd = result.SelectionEnd;
        box.Focus();
    }

    private void PrefixLines(string marker, bool ordered = false)
    {
        var box = NotesSource!;
        var result = MarkdownEditing.PrefixLines(
            box.Text, box.SelectionStart, box.SelectionEnd, marker, ordered);
        box.Text = result.Text;
        box.SelectionStart = result.SelectionStart;
        box.SelectionEnd = result.SelectionEnd;
        box.Focus();
    }

    private void InsertLink()
    {
        var box = NotesSource!;
        var text = box.Text ?? string.Empty;
        // Ordered and clamped so a backwards or stale selection cannot index past the text.
        var start = Math.Clamp(Math.Min(box.SelectionStart, box.SelectionEnd), 0, text.Length);
        var end = Math.Clamp(Math.Max(box.SelectionStart, box.SelectionEnd), 0, text.Length);
        // With nothing selected, the link label is "text".
        var selected = start == end ? "text" : text[start..end];

        box.Text = text.Remove(start, end - start).Insert(start,
            $"[{selected}](url)");
        // Selects the url placeholder so typing replaces it: the offset skips "[", the label and
        // "](", so start 10 with label "text" gives 17, selecting 17 to 20.
        var urlStart = start + 1 + selected.Length + 2;
        box.SelectionStart = urlStart;
        box.SelectionEnd = urlStart + "url".Length;
        box.Focus();
    }

    private void OnLinkPagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || sender is not Control host)
        {
            return;
        }

        var point = e.GetCurrentPoint(host);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Pixel position and host size go to the view model together so it can place the new note
        // relative to the page.
        var size = host.Bounds.Size;
        vm.AddLinkNoteAtPixel(point.Position.X, point.Position.Y, size.Width, size.Height);
        e.Handled = true;
    }

    private void OnLinkNotePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control ||
            control.DataContext is not LinkNoteViewModel note)
        {
            return;
        }

        // Window coordinates keep the drag delta steady while the note itself moves under the
        // pointer.
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        _dragLinkNote = note;
        _dragLinkPointerStart = point.Position;
        _dragLinkNoteX0 = note.PixelX;
        _dragLinkNoteY0 = note.PixelY;
        e.Pointer.Capture(control);
        // Marked handled so the press does not bubble further up.
        e.Handled = true;
    }

    private void OnLinkNotePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragLinkNote is null)
        {
            return;
        }

        var p = e.GetPosition(this);
        // Position is the press-time position plus the pointer delta, with no clamping, so a note
        // can be dragged past the page edges.
        _dragLinkNote.PixelX = _dragLinkNoteX0 + (p.X - _dragLinkPointerStart.X);
        _dragLinkNote.PixelY = _dragLinkNoteY0 + (p.Y - _dragLinkPointerStart.Y);
        e.Handled = true;
    }

    private void OnLinkNotePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragLinkNote is null)
        {
            return;
        }

        // The final pixel position becomes a fraction of the page size, so x 150 on a 600-wide
        // page gives NormX 0.25; with no page size the normalized values stay as they were.
        var size = LinkPageHost?.Bounds.Size ?? default;
        if (size.Width > 0 && size.Height > 0)
        {
            _dragLinkNote.NormX = _dragLinkNote.PixelX / size.Width;
            _dragLinkNote.NormY = _dragLinkNote.PixelY / size.Height;
        }

        _dragLinkNote.CommitDrag();
        _dragLinkNote = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void OnLinkPageSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplyLinkNoteLayout();

        // LayoutUpdated is subscribed only once; the flag stops a new handler being added on every
        // size change.
        if (!_linkLayoutHooked && LinkPageHost is not null)
        {
            _linkLayoutHooked = true;
            LinkPageHost.LayoutUpdated += (_, _) => ApplyLinkNoteLayout();
        }
    }

    private void ApplyLinkNoteLayout()
    {
        // Layout is skipped during a link note drag so ApplyLayout does not overwrite the pixel
        // position being dragged.
        if (_dragLinkNote is not null)
        {
            return;
        }

        if (DataContext is not MainWindowViewModel { Editor: { } editor } ||
            LinkPageHost is null)
        {
            return;
        }

        var size = LinkPageHost.Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        foreach (var note in editor.LinkNotes)
        {
            note.ApplyLayout(size.Width, size.Height);
        }
    }

    private void OnCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control host ||
            host.DataContext is not ScrapbookCardViewModel card)
        {
            return;
        }

        // Don't start a move drag when editing the note text inside the card.
        if (e.Source is TextBox)
        {
            return;
        }

        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        (DataContext as MainWindowViewModel)?.BringCardToFront(card);
        _dragCard = card;
        _cardPointerStart = point.Position;
        _cardX0 = card.X;
        _cardY0 = card.Y;
        e.Pointer.Capture(host);
        e.Handled = true;
    }

    private void OnCardPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragCard is null)
        {
            return;
        }

        var p = e.GetPosition(this);
        // Clamped at 0 so a card cannot go past the left or top edge; there is no right or bottom
        // limit.
        _dragCard.X = Math.Max(0, _cardX0 + (p.X - _cardPointerStart.X));
        _dragCard.Y = Math.Max(0, _cardY0 + (p.Y - _cardPointerStart.Y));
        e.Handled = true;
    }

    private void OnCardPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragCard is null)
        {
            return;
        }

        // Geometry is committed once, on release, not on every move.
        _dragCard.CommitGeometry();
        _dragCard = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void OnCardResizePressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control host ||
            host.DataContext is not ScrapbookCardViewModel card)
        {
            return;
        }

        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        _resizeCard = card;
        _cardPointerStart = point.Position;
        _cardW0 = card.Width;
        _cardH0 = card.Height;
        e.Pointer.Capture(host);
        e.Handled = true;
    }

    private void OnCardResizeMoved(object? sender, PointerEventArgs e)
    {
        if (_resizeCard is null)
        {
            return;
        }

        var p = e.GetPosition(this);
        // Width never goes below 80 and height never below 60, however far the pointer moves back.
        _resizeCard.Width = Math.Max(80, _cardW0 + (p.X - _cardPointerStart.X));
        _resizeCard.Height = Math.Max(60, _cardH0 + (p.Y - _cardPointerStart.Y));
        e.Handled = true;
    }
}
