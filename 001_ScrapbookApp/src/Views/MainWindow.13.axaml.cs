using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;
using Scrapbook.Data;
using Scrapbook.Domain;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    // ── Left-panel animation state ─────────────────────────────────────────────

    private const double OpenWidth      = 205.0;   // fully-open left panel width
    private const double PeekWidth      = 5.0;     // visible 5px sliver when closed
    private const double IconBarWidth   = 40.0;    // collapsed icon rail width
    private const double CollapsedWidth = PeekWidth + IconBarWidth; // 45px total
    private const double AnimDurMs      = 220.0;   // animation duration in ms
    /// <summary>
    /// 16 ms gives about 60 ticks per second, so a 220 ms animation runs about 14 frames.
    /// </summary>
    private readonly DispatcherTimer _animTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private double _animFrom;
    private double _animTo;
    private DateTime _animStart;

    // ── Right-panel animation state ────────────────────────────────────────────

    private const double RightOpenWidth      = 500.0;
    private const double RightPeekWidth      = 5.0;
    private const double RightIconBarWidth   = 40.0;
    private const double RightCollapsedWidth = RightPeekWidth + RightIconBarWidth;
    private readonly DispatcherTimer _rightAnimTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private double _rightAnimFrom;
    private double _rightAnimTo;
    private DateTime _rightAnimStart;
    private bool _isSystemLeftExpectedPanelClearActive;
    private string? _systemLeftExpectedPanelClearToken;
    private bool _isSystemRightExpectedPanelClearActive;
    private string? _systemRightExpectedPanelClearToken;
    private bool _systemLeftWidthDriven;
    private bool _systemRightWidthDriven;

    // ── Colour swatch templates ────────────────────────────────────────────────

    private static readonly FuncTemplate<Panel?> ColorSwatchItemsPanel = new(BuildColorSwatchPanel);
    /// <summary>
    /// The template ignores its item; the bindings below resolve ApplyCommand, Brush and IsClear
    /// against the item set as the button's DataContext.
    /// </summary>
    private static readonly FuncDataTemplate<object> ColorSwatchItemTemplate = new((_, _) => BuildColorSwatchButton());
    private static readonly FuncTemplate<Panel?> CanvasItemsPanel = new(BuildCanvasPanel);

    private static Panel BuildColorSwatchPanel()
    {
        return new WrapPanel();
    }

    private static Button BuildColorSwatchButton()
    {
        var button = new Button
        {
            Width = 26,
            Height = 26,
            Margin = new Thickness(2),
            Padding = new Thickness(0),
            BorderBrush = new ImmutableSolidColorBrush(0x55000000),
            BorderThickness = new Thickness(1),
        };
        button.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
        button.Bind(Button.BackgroundProperty, new Binding("Brush"));

        var clearMark = new TextBlock
        {
            Text = "✕",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The ✕ mark shows only on the swatch whose IsClear is true.
        clearMark.Bind(Visual.IsVisibleProperty, new Binding("IsClear"));
        button.Content = clearMark;

        return button;
    }

    private static Panel BuildCanvasPanel()
    {
        return new Canvas();
    }

    // ── Constructor ────────────────────────────────────────────────────────────

    public MainWindow()
    {
        InitializeComponent();
        _animTimer.Tick += AnimTimer_Tick;
        _rightAnimTimer.Tick += RightTick;
        Loaded += async (_, _) =>
        {
            if (DataContext is MainWindowViewModel vm)
                WorkspaceView.Initialize(vm);

            // Restore panel widths and expanded state
            var layout = WorkspaceLayoutService.Instance;
            // The stored width replaces the view's width only when it differs from the default by
            // more than 0.5.
            if (System.Math.Abs(layout.LeftPanelWidth - OpenWidth) > 0.5)
                WorkspaceView.LeftPanelWidth = layout.LeftPanelWidth;
            if (!layout.LeftPanelExpanded)
                CollapseLeftPanel(animate: false);

            if (System.Math.Abs(layout.RightPanelWidth - RightOpenWidth) > 0.5)
                WorkspaceView.RightPanelWidth = layout.RightPanelWidth;
            if (layout.RightPanelExpanded)
                ExpandRightPanel(animate: false);
            else
                CollapseRightPanel(animate: false);

            WorkspaceView.LeftPanelCollapsedWidth = CollapsedWidth;
            WorkspaceView.RightPanelCollapsedWidth = RightCollapsedWidth;

            // Subscribed only after the restore above, so the restored widths and states are
            // applied before this handler sees any change.
            WorkspaceView.PropertyChanged += WorkspaceView_PropertyChanged;

            if (DataContext is MainWindowViewModel vm2)
                WorkspaceView.WireClipItemEvents();
        };
    }

    private void HandleSystemLeftExpectedPanelClearStarted(string? token)
    {
        _isSystemLeftExpectedPanelClearActive = true;
        _systemLeftExpectedPanelClearToken = token;
    }

    private void HandleSystemLeftExpectedPanelClearCompleted(string? token)
    {
        // Only a completion whose token matches the started one ends the clear, so a stale
        // completion cannot end a newer clear. A null token matches only a null token.
        if (string.Equals(_systemLeftExpectedPanelClearToken, token, StringComparison.Ordinal))
        {
            _isSystemLeftExpectedPanelClearActive = false;
            _systemLeftExpectedPanelClearToken = null;
        }
    }

    private void AnimTimer_Tick(object? sender, EventArgs e)
    {
        var elapsed = (DateTime.Now - _animStart).TotalMilliseconds;
        // t is clamped at 1 so late ticks never overshoot; at t = 0.5, eased = 1 − 0.5³ = 0.875,
        // so 45 → 205 gives 45 + 160 × 0.875 = 185.
        var t = Math.Min(elapsed / AnimDurMs, 1.0);
        var eased = 1.0 - Math.Pow(1.0 - t, 3.0); // cubic ease-out
        var w = _animFrom + (_animTo - _animFrom) * eased;

        WorkspaceView.LeftPanelWidth = w;

        if (t >= 1.0)
        {
            _animTimer.Stop();
            // Snaps to the exact target so the width-threshold checks see 45 or 205, not a near
            // value from the last eased frame.
            WorkspaceView.LeftPanelWidth = _animTo;
        }
    }

    // ── Width-based panel state detection (triggered by WorkspaceView property changes) ──

    private void SyncLeftPanelStateFromWidth()
    {
        // Mid-animation widths would match neither threshold or match one too early, so state
        // syncing waits until the timer has stopped.
        if (_animTimer.IsEnabled) return;

        var w = WorkspaceView.LeftPanelWidth;
        // The 0.5 tolerance absorbs rounding; widths strictly between 45.5 and 204.5 trigger no
        // state change.
        if (w <= CollapsedWidth + 0.5)
        {
            if (!_isSystemLeftExpectedPanelClearActive)
                EnsureLeftPanelFlyoutState();
            SetRightAreaLayout();
        }
        else if (w >= OpenWidth - 0.5)
        {
            var panelView = WorkspaceView.FindControl<RightResourcePanelView>("LeftResourcePanelView");
            panelView?.HideRailFlyoutPopups();
            CollapseLeftIconFlyout();
            SetRightAreaLayout();
            SyncLeftPanelWidth();
        }
    }

    private void EnsureLeftPanelFlyoutState()
    {
        CollapseLeftIconFlyout();
    }

    private void PersistLayout()
    {
        WorkspaceLayoutService.Instance.SaveLayout(
            WorkspaceView.LeftPanelWidth, LeftPanelExpanded,
            WorkspaceView.RightPanelWidth, RightPanelExpanded);
    }

    // ── Animation (220ms cubic ease-out) ──

    private void AnimateLeftPanel(double from, double to)
    {
        if (_animTimer.IsEnabled)
        {
            _animTimer.Stop();
            // Interrupting a running animation also drops any expected clear that was in progress.
            _isSystemLeftExpectedPanelClearActive = false;
            _systemLeftExpectedPanelClearToken = null;
        }
        _animFrom = from;
        _animTo = to;
        _animStart = DateTime.Now;
        _animTimer.Start();
    }

    // ── Public panel API (used by MainWindowViewModel) ──

    public void ExpandLeftPanel() => ShowLeftPanel();

    public void CollapseLeftPanel(bool animate = true)
    {
        if (animate)
            AnimateLeftPanel(WorkspaceView.LeftPanelWidth, CollapsedWidth);
        else
        {
            WorkspaceView.LeftPanelWidth = CollapsedWidth;
            CollapseLeftIconFlyout();
        }

        SetRightAreaLayout();
        if (WorkspaceView.DataContext is MainWindowViewModel vm)
            WorkspaceViewModel.SignalExpanded(LeftPanelId, false);
        // Layout is saved on every collapse, animated or not.
        PersistLayout();
    }

    public void ToggleLeftPanel()
    {
        var w = WorkspaceView.LeftPanelWidth;
        // Any width between the two thresholds, such as one left by an interrupted animation, is
        // treated as not open and expands.
        if (w <= CollapsedWidth + 0.5)
            ExpandLeftPanel();
        else if (w >= OpenWidth - 0.5)
            CollapseLeftPanel();
        else
            ExpandLeftPanel();
    }

    // ── Public API ──────────

    public double ContentWidth => Bounds.Width - CollapsedWidth - RightCollapsedWidth;
}
