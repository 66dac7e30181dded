using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_5 {
        /// <summary>
        /// Each call builds a fresh control tree, so every item gets its own controls.
        /// </summary>
        public static object Build_9(IServiceProvider? param) {
            Button button = new Button();
            button.Background = (IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215U);
            button.BorderThickness = new Avalonia.Thickness(0, 0, 0, 0);
            button.Padding = new Avalonia.Thickness(2, 2, 2, 2);
            // The button stretches across the full width while its content stays left-aligned, so
            // the whole row is clickable.
            button.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
            button.Bind(global::Avalonia.Controls.Button.CommandProperty, new Binding("ApplyCommand"));
            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
            stackPanel.Spacing = 6;
            ((global::Avalonia.Controls.ContentControl)button).Content = (object)stackPanel;
            stackPanel.Children.Add((global::Avalonia.Controls.Control)new Border()
            {
                Width = 14.0,
                Height = 14.0,
                CornerRadius = new global::Avalonia.CornerRadius(3.0, 3.0, 3.0, 3.0),
                [!Border.BackgroundProperty] = new Binding("Brush"),
                BorderBrush = (IBrush)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(1426063360U),
                BorderThickness = new global::Avalonia.Thickness(1.0, 1.0, 1.0, 1.0)
            });
            stackPanel.Children.Add((global::Avalonia.Controls.Control)new TextBlock()
            {
                Text = "None",
                [!global::Avalonia.Visual.IsVisibleProperty] = new Binding("IsClear"),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            });
            stackPanel.Children.Add((global::Avalonia.Controls.Control)new TextBlock()
            {
                [!TextBlock.TextProperty] = new Binding("Color"),
                [!global::Avalonia.Visual.IsVisibleProperty] = new Binding("!IsClear"),
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            });
            return (object)button;
        }
        public static object Build_10(IServiceProvider? param) {
            Grid grid = new Grid();
            ColumnDefinitions columnDefinitions = new ColumnDefinitions();
            columnDefinitions.Capacity = 2;
            columnDefinitions.Add(new ColumnDefinition(0.0, global::Avalonia.Controls.GridUnitType.Auto));
            // The icon column sizes to its content and the star column takes the remaining width,
            // which gives the wrapping body text a bounded width.
            columnDefinitions.Add(new ColumnDefinition(1.0, global::Avalonia.Controls.GridUnitType.Star));
            grid.ColumnDefinitions = columnDefinitions;
            ContextMenu contextMenu = new ContextMenu();
            contextMenu.Items.Add((object)new MenuItem()
            {
                Header = (object)"Delete",
                [!MenuItem.CommandProperty] = new Binding("Owner.DeleteItemNodeCommand"),
                [!MenuItem.CommandParameterProperty] = new Binding()
            });
            ((global::Avalonia.Controls.Control)grid).ContextMenu = contextMenu;
            TextBlock iconText = new TextBlock()
            {
                [!TextBlock.TextProperty] = new Binding("Glyph"),
                FontSize = 13.0,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top,
                Margin = new global::Avalonia.Thickness(0.0, 0.0, 5.0, 0.0),
                FontFamily = new FontFamily("Segoe UI Emoji"),
            };
            Grid.SetColumn(iconText, 0);
            grid.Children.Add((global::Avalonia.Controls.Control)iconText);
            TextBlock bodyText = new TextBlock()
            {
                [!TextBlock.TextProperty] = new Binding("Name"),
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
            };
            Grid.SetColumn(bodyText, 1);
            grid.Children.Add((global::Avalonia.Controls.Control)bodyText);
            return (object)grid;
        }
    }
}
