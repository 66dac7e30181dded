using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Scrapbook.App.ViewModels;
using Scrapbook.App.Models;
using Scrapbook.Data;
using Scrapbook.Domain;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    private enum SearchScope { Current, All }
    private SearchScope _searchScope = SearchScope.Current;

    public MainWindow(AppRuntime runtime)
    {
        InitializeComponent();
        var vm = new MainWindowViewModel(runtime, StorageService.DefaultAppDirectory);
        DataContext = vm;

        // ContextFlyout on button
        SearchModeBtn.Content = MakeSearchModeContent("Current");
        SearchModeBtn.ContextFlyout = new MenuFlyout
        {
            Items =
            {
                new MenuItem { Header = "Current Document", Command = new RelayAppCommand(() => SetSearchScope(SearchScope.Current)) },
                new MenuItem { Header = "All Documents",    Command = new RelayAppCommand(() => SetSearchScope(SearchScope.All)) }
            }
        };

        // Auto-search on text change
        SearchBox.PropertyChanged += async (_, e) =>
        {
            // PropertyChanged fires for every property of the box, so only Text changes start a
            // search.
            if (e.Property == TextBox.TextProperty && DataContext is MainWindowViewModel v)
                await v.RunSearchAsync();
        };

        // Wire dynamic list rebuilds
        if (DataContext is MainWindowViewModel vmBound)
        {
            vmBound.HighlightColors.CollectionChanged += (_, _) => RebuildHighlightColors();
            vmBound.SavedViews.CollectionChanged += (_, _) => RebuildSavedViews();
            vmBound.PropertyChanged += (_, e) =>
            {
                // Both lists are rebuilt on an ActiveView change even if neither collection
                // changed.
                if (e.PropertyName == nameof(MainWindowViewModel.ActiveView))
                {
                    RebuildHighlightColors();
                    RebuildSavedViews();
                }
            };
        }

        // Wheel → horizontal scroll in addition to native Shift+wheel
        TagSidebarHScroll.ScrollChanged += (_, _) =>
        {
            TagSidebarArrowLeft.IsVisible  = TagSidebarHScroll.Offset.X > 0;
            // Extent minus Viewport is the largest reachable offset, so with an extent of 600 and
            // a viewport of 400 the right arrow hides once Offset.X reaches 200.
            TagSidebarArrowRight.IsVisible = TagSidebarHScroll.Offset.X < TagSidebarHScroll.Extent.Width - TagSidebarHScroll.Viewport.Width;
        };
        TagSidebarHScroll.PointerWheelChanged += (_, e) =>
        {
            // The vertical wheel delta is preferred, so an ordinary mouse wheel scrolls this strip
            // sideways. The horizontal delta is used only when there is no vertical movement.
            double delta = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
            TagSidebarHScroll.Offset = new Avalonia.Vector(
                Math.Max(0, TagSidebarHScroll.Offset.X - delta * 48), 0);
            // Marking the event handled stops the wheel from also reaching any enclosing scroller.
            e.Handled = true;
        };

        // Undo / Redo shortcuts
        KeyDown += (_, e) =>
        {
            if (DataContext is not MainWindowViewModel viewModel) return;
            bool ctrl = e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control);
            if (!ctrl) return;
            // Only Control is tested, so Ctrl+Shift+Z also undoes. The returned task is not
            // awaited.
            if (e.Key == Avalonia.Input.Key.Z) { _ = viewModel.Undo(); e.Handled = true; }
            else if (e.Key == Avalonia.Input.Key.Y) { _ = viewModel.Redo(); e.Handled = true; }
        };
    }

    private void SetSearchScope(SearchScope scope)
    {
        _searchScope = scope;
        // The label is updated before the search is rerun.
        SearchModeBtn.Content = MakeSearchModeContent(scope == SearchScope.Current ? "Current" : "All");
        if (DataContext is MainWindowViewModel vm) _ = vm.RunSearchAsync();
    }

    private StackPanel MakeSearchModeContent(string label) => new StackPanel
    {
        Orientation = Avalonia.Layout.Orientation.Horizontal,
        Spacing = 4,
        Children =
        {
            new TextBlock { Text = label, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
            new TextBlock { Text = "▾", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, FontSize = 10 }
        }
    };

    // ── Dynamic builders ──────────────────────────────────────────────────────

    private void RebuildHighlightColors()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        HighlightColorButtons.Children.Clear();
        foreach (var hc in vm.HighlightColors)
        {
            var dot = new Border
            {
                Width = 14, Height = 14,
                CornerRadius = new Avalonia.CornerRadius(3),
                [!Border.BackgroundProperty] = new global::Avalonia.Data.Binding("CssColor"),
                BorderBrush = new SolidColorBrush(Color.FromUInt32(0x55000000)),
                BorderThickness = new Avalonia.Thickness(1)
            };
            // The "None" label and the name are bound to IsDefault and !IsDefault, so exactly one
            // of them shows for each colour.
            var label = new TextBlock { Text = "None", [!TextBlock.IsVisibleProperty] = new global::Avalonia.Data.Binding("IsDefault"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var name  = new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Name"), [!TextBlock.IsVisibleProperty] = new global::Avalonia.Data.Binding("!IsDefault"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Children = { dot, label, name } };
            var btn = new Button
            {
                DataContext = hc,
                Content = panel,
                Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                Padding = new Avalonia.Thickness(2),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            };
            // The binding resolves against hc, the button's DataContext, which the child text
            // blocks also inherit.
            btn.Bind(Button.CommandProperty, new global::Avalonia.Data.Binding("SaveHighlightColorCommand"));
            HighlightColorButtons.Children.Add(btn);
        }
    }

    private void RebuildSavedViews()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        SavedViewButtons.Children.Clear();
        // Multi views are added before Tabset views, so they always appear first in the one shared
        // panel.
        foreach (var sv in vm.SavedViews.Where(v => v.Type == SavedViewType.Multi))
        {
            var icon = new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Icon"), Width = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var name = new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Name"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Children = { icon, name } };
            var btn = new Button
            {
                DataContext = sv,
                Content = panel,
                Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                Padding = new Avalonia.Thickness(2),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            };
            btn.Bind(Button.CommandProperty, new global::Avalonia.Data.Binding("SelectSavedViewCommand"));
            SavedViewButtons.Children.Add(btn);
        }
        foreach (var sv in vm.SavedViews.Where(v => v.Type == SavedViewType.Tabset))
        {
            var icon = new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Icon"), Width = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var name = new TextBlock { [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Name"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Children = { icon, name } };
            var btn = new Button
            {
                DataContext = sv,
                Content = panel,
                Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                Padding = new Avalonia.Thickness(2),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            };
            btn.Bind(Button.CommandProperty, new global::Avalonia.Data.Binding("SelectSavedViewCommand"));
            SavedViewButtons.Children.Add(btn);
        }
    }
}

// Minimal ICommand wrapper used by flyout menu items
file sealed class RelayAppCommand : System.Windows.Input.ICommand
{
    private readonly Action _execute;
    public RelayAppCommand(Action execute) => _execute = execute;
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _execute();
#pragma warning disable CS0067
    public event EventHandler? CanExecuteChanged;
#pragma warning restore CS0067
}
