/*
 * Builds, in code, the items panel and item template for colour swatch lists plus a Canvas items
 * panel, held as static templates. Each swatch is a small button whose command, background and
 * clear mark come from bindings against the swatch item.
 */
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
    // ── Colour swatch templates ────────────────────────────────────────────────

    private static readonly FuncTemplate<Panel?> ColorSwatchItemsPanel = new(BuildColorSwatchPanel);
    /// <summary>
    /// The factory ignores its arguments, so every item gets an identical fresh button and all
    /// per-item differences come from bindings.
    /// </summary>
    private static readonly FuncDataTemplate<object> ColorSwatchItemTemplate = new((_, _) => BuildColorSwatchButton());
    /// <summary>
    /// A Canvas positions children absolutely instead of flowing them.
    /// </summary>
    private static readonly FuncTemplate<Panel?> CanvasItemsPanel = new(BuildCanvasPanel);

    private static Panel BuildColorSwatchPanel()
    {
        // Swatches flow in rows and wrap when the width runs out.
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
        // These bindings have no source, so they resolve against the button's DataContext, the
        // swatch item.
        button.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
        button.Bind(Button.BackgroundProperty, new Binding("Brush"));

        var clearMark = new TextBlock
        {
            Text = "✕",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The mark shows only while IsClear is true; otherwise only the bound background is
        // visible.
        clearMark.Bind(Visual.IsVisibleProperty, new Binding("IsClear"));
        button.Content = clearMark;

        return button;
    }

    private static Panel BuildCanvasPanel()
    {
        return new Canvas();
    }
}
