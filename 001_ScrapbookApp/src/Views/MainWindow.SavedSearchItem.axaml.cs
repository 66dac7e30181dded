/*
 * Builds, in code, the row shown for one saved-search entry: a name button that runs the search,
 * with a right-docked strip of four small buttons to move, rename or delete it. Every button
 * reaches its command through the data context of the nearest ItemsControl ancestor and passes the
 * entry itself as the parameter, so the entry's own bindings are just Name and Query.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Scrapbook.App.Views
{
    public partial class MainWindow : Window
    {
        private static Control BuildSavedSearchItem()
        {
            var root = new DockPanel { Margin = new Thickness(2, 1, 2, 1) };

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                Opacity = 0.65
            };
            // The actions are docked and added before the open button because a DockPanel's last
            // child fills the remaining space, so the name button stretches over whatever width
            // the actions leave.
            DockPanel.SetDock(actions, Dock.Right);
            root.Children.Add(actions);

            actions.Children.Add(CreateSavedSearchActionButton("▲", 10, "Move up", "MoveSavedSearchUpCommand"));
            actions.Children.Add(CreateSavedSearchActionButton("▼", 10, "Move down", "MoveSavedSearchDownCommand"));
            actions.Children.Add(CreateSavedSearchActionButton("✎", 11, "Rename", "RenameSavedSearchCommand"));
            actions.Children.Add(CreateSavedSearchActionButton("✕", 11, "Delete this saved search", "DeleteSavedSearchCommand"));

            var open = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(4, 1, 4, 1),
                Background = Brushes.Transparent
            };
            root.Children.Add(open);
            open.Bind(ToolTip.TipProperty, new Binding("Query"));
            open.Bind(Button.CommandProperty, ItemsControlCommand("RunSavedSearchCommand"));
            // An empty binding yields the item's own data context, so the command receives the
            // saved-search entry.
            open.Bind(Button.CommandParameterProperty, new Binding());

            var label = new TextBlock();
            open.Content = label;
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            // Long names end in an ellipsis instead of pushing the action strip out of the row.
            label.TextTrimming = TextTrimming.CharacterEllipsis;

            return root;
        }

        private static Button CreateSavedSearchActionButton(string glyph, double fontSize, string tip, string commandName)
        {
            var button = new Button
            {
                Content = glyph,
                FontSize = fontSize,
                Padding = new Thickness(3, 0, 3, 0),
                Background = Brushes.Transparent
            };
            ToolTip.SetTip(button, tip);
            button.Bind(Button.CommandProperty, ItemsControlCommand(commandName));
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        private static Binding ItemsControlCommand(string commandName)
        {
            // For "RunSavedSearchCommand" this resolves DataContext.RunSavedSearchCommand on the
            // first ItemsControl above the item, which is the list's context rather than the
            // entry's.
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };
        }
    }
}
