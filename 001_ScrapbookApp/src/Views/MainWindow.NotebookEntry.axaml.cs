using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Scrapbook.App.Behaviors;
using Scrapbook.App.ViewModels;
using Avalonia.Input.Platform;
using Avalonia.Data;
using Avalonia.Layout;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    private partial class TreeEntries
    {
        public static Control BuildNotebookEntry()
        {
            var border = new Border();
            border.Bind(Border.BackgroundProperty, new Binding("Background"));
            border.CornerRadius = new CornerRadius(3);
            border.Padding = new Thickness(2, 1, 2, 1);
            // The negative margin cancels the 2-pixel side padding, so the chip takes the same
            // width in layout as its bare name would.
            border.Margin = new Thickness(-2, 0, -2, 0);

            MenuItem CreateCommandItem(string header, string commandPath)
            {
                var menuItem = new MenuItem { Header = header };
                menuItem.Bind(MenuItem.CommandProperty, new Binding(commandPath));
                // An empty binding passes the notebook itself, so the owner's command knows which
                // notebook to act on.
                menuItem.Bind(MenuItem.CommandParameterProperty, new Binding());
                return menuItem;
            }

            var contextMenu = new ContextMenu();
            border.ContextMenu = contextMenu;
            contextMenu.Items.Add(CreateCommandItem("Add section", "Owner.AddSectionCommand"));
            contextMenu.Items.Add(CreateCommandItem("Rename", "Owner.BeginRenameCommand"));

            var colourItem = new MenuItem { Header = "Colour" };
            colourItem.Bind(ItemsControl.ItemsSourceProperty, new Binding("ColourOptions"));
            // Each colour choice gets the same entry as in the collection and section menus.
            colourItem.ItemTemplate = ItemButtonTemplate;
            contextMenu.Items.Add(colourItem);

            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateCommandItem("Move up", "Owner.MoveUpCommand"));
            contextMenu.Items.Add(CreateCommandItem("Move down", "Owner.MoveDownCommand"));
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(CreateCommandItem("Delete", "Owner.DeleteNodeCommand"));

            // The name and the text box overlap in one cell. IsEditing shows exactly one of them
            // at a time.
            var panel = new Panel();
            border.Child = panel;

            var nameText = new TextBlock();
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            panel.Children.Add(nameText);

            var nameBox = new TextBox();
            nameBox.Bind(TextBox.TextProperty, new Binding("EditName") { Mode = BindingMode.TwoWay });
            nameBox.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
            nameBox.Bind(FocusOnEdit.FocusedProperty, new Binding("IsEditing"));
            // Zero padding and margin keep the text box close to the name's size, so the chip
            // changes size little when renaming starts.
            nameBox.Padding = new Thickness(0);
            nameBox.Margin = new Thickness(0);

            KeyBinding CreateKeyBinding(string gesture, string commandPath)
            {
                var keyBinding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
                // KeyBinding has no DataContext of its own, so both the command and its parameter
                // are read through the text box's DataContext, which is the notebook.
                keyBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + commandPath) { Source = nameBox });
                keyBinding.Bind(KeyBinding.CommandParameterProperty, new Binding("DataContext") { Source = nameBox });
                return keyBinding;
            }

            nameBox.KeyBindings.Add(CreateKeyBinding("Enter", "Owner.CommitRenameCommand"));
            nameBox.KeyBindings.Add(CreateKeyBinding("Escape", "Owner.CancelRenameCommand"));
            panel.Children.Add(nameBox);

            return border;
        }
    }
}
