/*
 * Builds in code a tree row for one item: a two-column grid with a glyph beside its name and a
 * right-click Delete entry. Every value comes from bindings on the row's data context, which must
 * expose Glyph, Name and Owner.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    private partial class TreeEntries {
        public static Control BuildItemEntry() {
            Grid grid = new Grid();
            ColumnDefinitions columnDefinitions = new ColumnDefinitions();
            // The Auto column fits the glyph, and the Star column takes the remaining width so
            // long names wrap instead of widening the row.
            columnDefinitions.Add(new ColumnDefinition(0, GridUnitType.Auto));
            columnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            grid.ColumnDefinitions = columnDefinitions;
            ContextMenu contextMenu = new ContextMenu();
            // An empty Binding passes the data context itself, so Owner's delete command receives
            // the clicked item.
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
