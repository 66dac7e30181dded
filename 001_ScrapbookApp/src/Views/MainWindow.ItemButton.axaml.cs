/*
 * Builds, in code, the template for one colour item: a flat button bound to the item's
 * ApplyCommand, showing a swatch filled from its Brush and then either a "None" label or its Color
 * text, chosen by IsClear. All bindings are relative paths, so they resolve against the item's
 * data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both lambda arguments are ignored, so each use builds a fresh, identical control tree that
    /// gets its data only through the data context.
    /// </summary>
    public static readonly FuncDataTemplate<object> ItemButtonTemplate = new((_, _) => BuildItemButton());

    private static Button BuildItemButton()
    {
        // A transparent background (alpha 0x00) and no border leave only the content visible, and
        // Stretch makes the full row width clickable.
        var button = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        button.Bind(Button.CommandProperty, new Binding("ApplyCommand"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        button.Content = panel;

        var swatch = new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(3),
        };
        swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));
        // The semi-transparent dark outline keeps the swatch's edge visible whatever brush it is
        // bound to.
        swatch.BorderBrush = new ImmutableSolidColorBrush(0x55000000u);
        swatch.BorderThickness = new Thickness(1);
        panel.Children.Add(swatch);

        var noneText = new TextBlock
        {
            Text = "None",
        };
        noneText.Bind(Visual.IsVisibleProperty, new Binding("IsClear"));
        noneText.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(noneText);

        var colourText = new TextBlock();
        colourText.Bind(TextBlock.TextProperty, new Binding("Color"));
        // The "!" negates IsClear, so exactly one of "None" and the colour shows.
        colourText.Bind(Visual.IsVisibleProperty, new Binding("!IsClear"));
        colourText.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(colourText);

        return button;
    }
}
