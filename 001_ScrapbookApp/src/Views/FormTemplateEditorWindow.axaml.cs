/*
 * Code-behind for a form template editor: it draws a faint grid over the canvas and lets the user
 * move and resize template elements by dragging with the left button. Pressing an element or its
 * corner grip records the element, the pointer start in window coordinates and the starting
 * geometry, then captures the pointer. Each move applies the absolute delta from that start, with
 * lower bounds. Release snaps the values through the view model, calls CommitGeometry and releases
 * capture. Drag and resize share the pointer start field.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Scrapbook.App.ViewModels;
using Scrapbook.Domain;
namespace Scrapbook.App.Views;
public partial class FormTemplateEditorWindow : Window
{
    // Drag/resize state for the canvas.
    private FormTemplateElementViewModel? _drag, _resize;
    /// <summary>
    /// Window-space pointer position at the start of the current drag or resize gesture; the fields
    /// below hold the element's X, Y, Width and Height at that moment.
    /// </summary>
    private Point _pointerStart;
    private double _x0, _y0, _w0, _h0;
    public FormTemplateEditorWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => DrawGrid();
    }

    private FormTemplateEditorViewModel? Vm => DataContext as FormTemplateEditorViewModel;

    private void DrawGrid()
    {
        var overlay = this.FindControl<Canvas>("GridOverlay");
        if (overlay is null) return;
        overlay.Children.Clear();
        // Without a view model the spacing is 20, giving vertical lines at 20, 40 … 1380 (69
        // lines) and horizontal lines at 20 … 980 (49 lines) over a fixed 1400×1000 area.
        var step = Vm?.GridSize ?? 20;
        // Alpha 24 out of 255 makes the lines a very light black.
        var stroke = new SolidColorBrush(Color.FromArgb(24, 0, 0, 0));
        for (double x = step; x < 1400; x += step)
            overlay.Children.Add(new Avalonia.Controls.Shapes.Line
            {
                StartPoint = new Point(x, 0), EndPoint = new Point(x, 1000),
                Stroke = stroke, StrokeThickness = 1,
            });
        for (double y = step; y < 1000; y += step)
            overlay.Children.Add(new Avalonia.Controls.Shapes.Line
            {
                StartPoint = new Point(0, y), EndPoint = new Point(1400, y),
                Stroke = stroke, StrokeThickness = 1,
            });
    }

    private void OnElementPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c || c.DataContext is not FormTemplateElementViewModel el) return;
        if (e.Source is TextBox) return; // let the name editor have the pointer
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed) return;
        // Raising the element first keeps the one being dragged drawn above its neighbours.
        Vm?.BringElementToFront(el);
        _drag = el;
        _pointerStart = point.Position;
        _x0 = el.X; _y0 = el.Y;
        // Capture keeps move and release events coming to this control even when the pointer
        // leaves it.
        e.Pointer.Capture(c);
        e.Handled = true;
    }

    private void OnElementPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_drag is null) return;
        // Root space (not canvas-local, so no feedback loop) + absolute delta
        // from the gesture start, so the element tracks the pointer exactly.
        var p = e.GetPosition(this);
        // Clamped at 0 so an element can't be dragged past the canvas's left or top edge: with _x0
        // = 100 and the pointer moving from 300 to 150, X would be -50 and becomes 0.
        _drag.X = Math.Max(0, _x0 + (p.X - _pointerStart.X));
        _drag.Y = Math.Max(0, _y0 + (p.Y - _pointerStart.Y));
        e.Handled = true;
    }

    private void OnElementPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_drag is null) return;
        if (Vm is not null)
        {
            // Snapping happens only on release, so the element follows the pointer smoothly during
            // the drag.
            _drag.X = Vm.Snap(_drag.X);
            _drag.Y = Vm.Snap(_drag.Y);
        }
        // Called after snapping, so the snapped values are the ones committed.
        _drag.CommitGeometry();
        _drag = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    // Bottom-right corner grip: resize the element by dragging it.
    private void OnElementResizePressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c || c.DataContext is not FormTemplateElementViewModel el) return;
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed) return;
        _resize = el;
        _pointerStart = point.Position;
        _w0 = el.Width; _h0 = el.Height;
        e.Pointer.Capture(c);
        e.Handled = true;
    }

    private void OnElementResizeMoved(object? sender, PointerEventArgs e)
    {
        if (_resize is null) return;
        var p = e.GetPosition(this);
        // The minimum size is 80×50: with _w0 = 120 and the pointer moving 60 left, the width is
        // 80, not 60.
        _resize.Width = Math.Max(80, _w0 + (p.X - _pointerStart.X));
        _resize.Height = Math.Max(50, _h0 + (p.Y - _pointerStart.Y));
        e.Handled = true;
    }

    private void OnElementResizeReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_resize is null) return;
        if (Vm is not null)
        {
            // The minimum is applied again because snapping could round a value below 80 or 50.
            _resize.Width = Math.Max(80, Vm.Snap(_resize.Width));
            _resize.Height = Math.Max(50, Vm.Snap(_resize.Height));
        }
        _resize.CommitGeometry();
        _resize = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void AddChild(object? sender, FieldKind kind, string defaultLabel)
    {
        // Does nothing when the clicked control is not bound to an element view model.
        if (sender is Control c && c.DataContext is FormTemplateElementViewModel el)
            Vm?.AddChildField(el, kind, defaultLabel);
    }

    private void OnAddChildText(object? sender, RoutedEventArgs e) => AddChild(sender, FieldKind.TextField, "Text");
    private void OnAddChildCheckbox(object? sender, RoutedEventArgs e) => AddChild(sender, FieldKind.Checkbox, "Done");
    private void OnAddChildFile(object? sender, RoutedEventArgs e) => AddChild(sender, FieldKind.FileUpload, "File");
    private void OnAddChildImage(object? sender, RoutedEventArgs e) => AddChild(sender, FieldKind.ImageUpload, "Image");

    // "Done" saves the header, then closes the window.
    private void OnDone(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null)
            Vm.SaveHeaderCommand.Execute(null);
        Close();
    }
}
