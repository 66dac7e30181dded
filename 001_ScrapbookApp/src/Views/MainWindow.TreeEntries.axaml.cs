using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    private partial class TreeEntries {
        /// <summary>
        /// Each call builds a fresh control tree, so every item gets its own controls.
        /// </summary>
        public static Control BuildColourChoice() {
            Button button = new Button();
            button.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            button.BorderThickness = new Thickness(0);
            button.Padding = new Thickness(2);
            // The button stretches across the full width while its content stays left-aligned, so
            // the whole row is clickable.
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Horizontal;
            stackPanel.Spacing = 6;
            button.Content = stackPanel;
            stackPanel.Children.Add(new Border()
            {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(3),
                [!Border.BackgroundProperty] = new Binding("Brush"),
                BorderBrush = new ImmutableSolidColorBrush(0x55000000u),
                BorderThickness = new Thickness(1)
            });
            stackPanel.Children.Add(new TextBlock()
            {
                Text = "None",
                [!Visual.IsVisibleProperty] = new Binding("IsClear"),
                VerticalAlignment = VerticalAlignment.Center
            });
            stackPanel.Children.Add(new TextBlock()
            {
                [!TextBlock.TextProperty] = new Binding("Color"),
                [!Visual.IsVisibleProperty] = new Binding("!IsClear"),
                VerticalAlignment = VerticalAlignment.Center
            });
            return button;
        }
        public static Control BuildItemEntry() {
            Grid grid = new Grid();
            ColumnDefinitions columnDefinitions = new ColumnDefinitions();
            columnDefinitions.Add(new ColumnDefinition(0, GridUnitType.Auto));
            // The icon column sizes to its content and the star column takes the remaining width,
            // which gives the wrapping body text a bounded width.
            columnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            grid.ColumnDefinitions = columnDefinitions;
            ContextMenu contextMenu = new ContextMenu();
            contextMenu.Items.Add(new MenuItem()
            {
                Header = "Delete",
                [!MenuItem.CommandProperty] = new Binding("Owner.DeleteItemNodeCommand"),
                [!MenuItem.CommandParameterProperty] = new Binding()
            });
            grid.ContextMenu = contextMenu;
            TextBlock iconText = new TextBlock()
            {
                [!TextBlock.TextProperty] = new Binding("Glyph"),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 5, 0),
                FontFamily = new FontFamily("Segoe UI Emoji"),
            };
            Grid.SetColumn(iconText, 0);
            grid.Children.Add(iconText);
            TextBlock nameText = new TextBlock()
            {
                [!TextBlock.TextProperty] = new Binding("Name"),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(nameText, 1);
            grid.Children.Add(nameText);
            return grid;
        }
    }
}
