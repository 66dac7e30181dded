using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Scrapbook.Domain.Logging;
using Scrapbook.App.Dialogs;
using Scrapbook.App.ViewModels;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    private TextBox? _freeformBodyBox;
    private bool _isddingFreeform;

    public MainWindow()
    {
        InitializeComponent();

        this.Loaded += MainWindow_Loaded;
        this.KeyDown += MainWindow_KeyDown;
        this.PointerPressed += OnGlobalPointerPressed;
        
        // Watch for when the ViewModel is attached
        this.DataContextChanged += (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
#if DEBUG
                // Load data FIRST
                _ = AppLogger.Instance.InitAsync(GetDataRoot());

                vm.LoadDataCommand.Execute(null);

                LayoutTreeDump.WatchForModals(this, "Main");

                // Active tab via content + property change
                vm.PropertyChanged += (s, ev) =>
                {
                    if (ev.PropertyName == nameof(MainWindowViewModel.SelectedPath))
                        LayoutTreeDump.Dump(this, "Tab-Switched-To-" + vm.SelectedPath);
                    if (ev.PropertyName == nameof(MainWindowViewModel.FullText))
                        LayoutTreeDump.Dump(this, "FullText-Changed-" + vm.SelectedPath);
                    if (ev.PropertyName == nameof(MainWindowViewModel.FreeformBody))
                        LayoutTreeDump.Dump(this, "FreeformBody-Changed");
                };
#endif
            }
        };
    }

    private void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        // Window is now fully loaded, ViewModel is attached
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ReportLoadedCommand.Execute(null);
        }
        
        var sidebarTargetWidth = GetSidebarTargetWidthForCurrentScreen();
        SidebarColumn.Width = new GridLength(sidebarTargetWidth);
        SidebarColumn.MinWidth = sidebarTargetWidth;
        SidebarColumn.MaxWidth = sidebarTargetWidth;
    }

    private void InitializeComponent()
    {
        Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }

    private void MainWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
#if DEBUG
            // ── Layout debug hotkeys (modifier chords, no keyboard focus dependency) ──
            if (e.Key == Key.S && e.KeyModifiers == Avalonia.Input.KeyModifiers.Alt)
            { LayoutTreeDump.Dump(this, "Alt+S"); e.Handled = true; return; }

            if (e.Key == Key.S && e.KeyModifiers == (Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Shift))
            { LayoutTreeDump.Dump(this, "Ctrl+Shift+S"); e.Handled = true; return; }

            if (e.Key == Key.S && e.KeyModifiers == (Avalonia.Input.KeyModifiers.Meta | Avalonia.Input.KeyModifiers.Shift))
            { LayoutTreeDump.Dump(this, "Cmd+Shift+S"); e.Handled = true; return; }

            if (e.Key == Key.F9)
            { LayoutTreeDump.Dump(this, "F9"); e.Handled = true; return; }
            // ─────────────────────────────────────────────────────────────────────────
#endif

            if (e.Key == Key.Enter && e.KeyModifiers == Avalonia.Input.KeyModifiers.Shift)
            {
                viewModel.IsSearchActive = !viewModel.IsSearchActive;
                
                var tb = this.FindControl<TextBox>("HeaderSearchBox");
                if (tb != null && viewModel.IsSearchActive)
                {
                    tb.Focus();
                }
                
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                if (viewModel.IsSearchActive)
                {
                    viewModel.IsSearchActive = false;
                    viewModel.SearchKeyword = string.Empty; // Optional: Clear keyword on Escape
                    e.Handled = true;
                }
                else if (viewModel.IsFullScreenView)
                {
                    viewModel.CloseFullScreenViewCommand.Execute(null);
                    e.Handled = true;
                }
                else if (viewModel.IsFreeformEditing)
                {
                    viewModel.CancelFreeformEditCommand.Execute(null);
                    e.Handled = true;
                }
                else if (viewModel.IsEditing)
                {
                    viewModel.CancelEditCommand.Execute(null);
                    e.Handled = true;
                }
                else if (viewModel.IsFullScreen)
                {
                    viewModel.ToggleFullScreenCommand.Execute(null);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.F && e.Source is not TextBox)
            {
                viewModel.ToggleFullScreenCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void OnGlobalPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control)
                || e.KeyModifiers.HasFlag(KeyModifiers.Meta);

        switch (ctrl)
        {
                case true when e.Properties.IsRightButtonPressed:
                    TryShowNoteContextMenu(e);
                    break;
                case false when e.Properties.IsLeftButtonPressed:
                    TryFocusSearch(e);
                    break;
        }
    }

    private void TryShowNoteContextMenu(PointerPressedEventArgs e)
    {
        var start = e.Source as Control;
        var (node, _, _) = FindContactInKeyword(start);
        node ??= FindContact(start);
        if (node is null) return;

        if (DataContext is MainWindowViewModel vm && node.Owner is Models.Contact contact)
        {
            // Give the pointer event a moment to finish so the parent query Popup
            // doesn't steal focus back from the menu item over the middle of a click.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                NoteContextMenuHost.Open(start ?? this, vm, contact);
            });
            
            e.Handled = true;
        }
    }

    private void TryFocusSearch(PointerPressedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || !vm.IsSearchActive)
        {
            return;
        }

        var src = e.Source as Control;
        var hit = IsSearchChromeHit(src);
        if (!hit && IsSidebarClickDismissSearch(src))
        {
            vm.IsSearchActive = false;
            return;
        }
        if (!hit)
        {
            return;
        }

        var keywordBox = this.FindControl<TextBox>("HeaderSearchBox");
        if (keywordBox is not null && !IsSameOrDescendantOf(src, keywordBox))
        {
            keywordBox.Focus();
        }
    }

    // ─────────────────────────────────────────────────
    // Helper: is this source a search UI element?
    // ─────────────────────────────────────────────────

    private static bool IsSidebarClickDismissSearch(Control? src)
    {
        // These handlers are already inside the open search popup, so do not treat
        // clicks on popup-owned controls as "outside" search.
        return !(IsInsideSearchPopup(src));
    }
    
    private bool IsSearchChromeHit(Control? src)
    {
        if (src is null)
        {
            return false;
        }

        var popupChrome = this.FindControl<Popup>("SearchPopup");
        if (popupChrome is { IsOpen: false } popup)
        {
            // A closed popup must not contribute FindName chrome (toggle / clear).
            // A settled click-to-dismiss can otherwise look like a hit toggle again.
            if (IsSameOrDescendantOf(src, popup))
            {
                return false;
            }
        }

        bool Reachable(Control? node, string name) =>
            IsSameOrDescendantOf(node, node?.FindNameScope()?.Find(name) as Control);

        return Reachable(src, "SearchHitToggleButton")
            || Reachable(src, "SearchClearKeywordButton")
            || Reachable(src, "HeaderSearchBox")
            || IsInsideSearchPopup(src);
    }

    /// <summary>
    /// True when <paramref name="candidate"/> is <paramref name="ancestor"/> or a
    /// visual descendant of it.
    /// </summary>
    private bool IsSameOrDescendantOf(Control? candidate, Control? ancestor)
    {
        if (candidate is null || ancestor is null)
        {
            return false;
        }
        for (Visual? cur = candidate; cur is not null; cur = cur.GetVisualParent() as Control)
        {
            if (ReferenceEquals(cur, ancestor))
            {
                return true;
            }
            if (ReferenceEquals(cur, this))
            {
                return false;
            }
        }
        return false;
    }

    // ─────────────────────────────────────────────────
    // Item templates
    // ─────────────────────────────────────────────────

    private static readonly FuncDataTemplate<object> ImageThumbnailTemplate = new((_, _) =>
    {
        var button = new Button
        {
            Margin = new Thickness(2),
            Padding = new Thickness(2),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenFullScreenViewCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Path"));
        ToolTip.SetTip(button, "Click to view full size");

        var image = new Image
        {
            Stretch = Stretch.Uniform,
            MaxHeight = 240,
        };
        image.Bind(Image.SourceProperty, new Binding("Image"));
        button.Content = image;

        return button;
    });

    private static readonly FuncTemplate<Panel?> WrapItemsPanel = new(() => new WrapPanel());

    private static readonly FuncDataTemplate<object> ColorSwatchTemplate = new((_, _) =>
    {
        var button = new Button
        {
            Width = 26,
            Height = 26,
            Margin = new Thickness(2),
            Padding = new Thickness(0),
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0x55000000)),
            BorderThickness = new Thickness(1),
        };
        button.Bind(Button.CommandProperty, new Binding("Command"));
        button.Bind(Button.BackgroundProperty, new Binding("Brush"));

        var mark = new TextBlock
        {
            Text = "✕",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        mark.Bind(Visual.IsVisibleProperty, new Binding("IsNone"));
        button.Content = mark;

        return button;
    });

    private static readonly FuncTemplate<Panel?> CanvasItemsPanel = new(() => new Canvas());
}
