/*
 * Builds, in code, the control for one collection in the window's list and the control for one
 * choice in its default item type submenu, and places the window on the primary screen. The
 * collection entry binds by property name to its data context: Background, IsActive, Name,
 * EditName, IsEditing, the option lists, and Owner for the commands. A display row and a rename
 * text box share one Panel. IsEditing shows exactly one of them at a time. Each command takes the
 * entry's own data context as its parameter, so the owner knows which collection to act on.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Scrapbook.App.Behaviors;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;

namespace Scrapbook.App.Views
{
    public partial class MainWindow : Window
    {
        // Places the window at fractional offset (0->1) horizontally/vertically within the
        // primary screen's work area, once, after the window appears.
        private void CenterOnPrimaryScreen(double horizontalFraction, double verticalFraction)
        {
            // When no primary screen is reported, the position is left as it is.
            var screen = Screens.Primary;
            if (screen == null)
            {
                return;
            }

            var area = screen.WorkingArea;

            // The leftover space is scaled by the fraction and truncated by the int cast: area X
            // 0, width 1920, window width 800 and fraction 0.5 give 0 + (int)(1120 * 0.5) = 560.
            Position = new PixelPoint(
                area.X + (int)((area.Width - Width) * horizontalFraction),
                area.Y + (int)((area.Height - Height) * verticalFraction));
        }

        // One entry of the collection list: coloured background, context menu and inline rename box.
        private Control BuildCollectionEntry()
        {
            var entry = new Border
            {
                CornerRadius = new CornerRadius(3, 3, 3, 3),
                Padding = new Thickness(2, 1, 2, 1),
                Margin = new Thickness(-2, 0, -2, 0),
            };
            // The colour comes from the bound item, not from a fixed brush.
            entry.Bind(Border.BackgroundProperty, new Binding("Background"));

            var menu = new ContextMenu();
            entry.ContextMenu = menu;

            var addBookItem = new MenuItem { Header = "Add book" };
            // Add book can be clicked only while this collection is the active one.
            addBookItem.Bind(InputElement.IsEnabledProperty, new Binding("IsActive"));
            addBookItem.Bind(MenuItem.CommandProperty, new Binding("Owner.AddNotebookCommand"));
            // An empty Binding passes the data context itself, the collection, as the parameter.
            addBookItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            menu.Items.Add(addBookItem);

            var renameItem = new MenuItem { Header = "Rename" };
            renameItem.Bind(MenuItem.CommandProperty, new Binding("Owner.BeginRenameCollectionCommand"));
            renameItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            menu.Items.Add(renameItem);

            var colourItem = new MenuItem { Header = "Colour" };
            colourItem.Bind(ItemsControl.ItemsSourceProperty, new Binding("ColourOptions"));
            colourItem.ItemTemplate = ItemButtonTemplate;
            menu.Items.Add(colourItem);

            var defaultTypeItem = new MenuItem { Header = "Default item type" };
            defaultTypeItem.Bind(ItemsControl.ItemsSourceProperty, new Binding("DefaultTypeOptions"));
            // Each DefaultTypeChoiceViewModel gets a fresh control. The lambda ignores its
            // arguments because the built control reaches the choice through its inherited data
            // context.
            defaultTypeItem.ItemTemplate = new FuncDataTemplate<DefaultTypeChoiceViewModel>((_, _) => BuildDefaultTypeChoiceItem());
            menu.Items.Add(defaultTypeItem);

            menu.Items.Add(new Separator());

            var removeItem = new MenuItem { Header = "Remove from list" };
            removeItem.Bind(MenuItem.CommandProperty, new Binding("Owner.RemoveCollectionCommand"));
            removeItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            ToolTip.SetTip(removeItem, "Removes this collection from the list; its files on disk are left in place.");
            menu.Items.Add(removeItem);

            var content = new Panel();
            entry.Child = content;

            var display = new DockPanel();
            // The "!" negates IsEditing, so the name row hides while the rename box shows.
            display.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
            content.Children.Add(display);

            var activeDot = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(activeDot, Dock.Left);
            // The fill follows the SystemAccentColor resource and is rebuilt as a brush when that
            // resource yields a Color. Any other value is passed through unchanged.
            activeDot.Bind(
                Avalonia.Controls.Shapes.Shape.FillProperty,
                activeDot.GetResourceObservable("SystemAccentColor", value => value is Color color ? new SolidColorBrush(color) : value));
            activeDot.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
            display.Children.Add(activeDot);

            var title = new TextBlock { FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            display.Children.Add(title);

            var editor = new TextBox
            {
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0),
            };
            // TwoWay lets typing write back to EditName, leaving Name untouched until a command
            // acts.
            editor.Bind(TextBox.TextProperty, new Binding("EditName") { Mode = BindingMode.TwoWay });
            editor.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
            editor.Bind(FocusOnEdit.FocusedProperty, new Binding("IsEditing"));

            var commitRename = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
            // The binding reads through the editor's DataContext because the KeyBinding is given
            // the editor as an explicit source rather than a data context of its own. Enter then
            // commits the rename for this entry's collection.
            commitRename.Bind(KeyBinding.CommandProperty, new Binding("DataContext.Owner.CommitRenameCollectionCommand") { Source = editor });
            commitRename.Bind(KeyBinding.CommandParameterProperty, new Binding("DataContext") { Source = editor });
            editor.KeyBindings.Add(commitRename);

            var cancelRename = new KeyBinding { Gesture = KeyGesture.Parse("Escape") };
            // Escape sends the same collection to the cancel command.
            cancelRename.Bind(KeyBinding.CommandProperty, new Binding("DataContext.Owner.CancelRenameCollectionCommand") { Source = editor });
            cancelRename.Bind(KeyBinding.CommandParameterProperty, new Binding("DataContext") { Source = editor });
            editor.KeyBindings.Add(cancelRename);

            content.Children.Add(editor);

            return entry;
        }

        // One entry of the default item type list: a tick beside the chosen type, then its name.
        private static Control BuildDefaultTypeChoiceItem()
        {
            // Transparent, borderless and stretched with left-aligned content, the button looks
            // like a plain menu row.
            var button = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            // Clicking runs the choice's own ApplyCommand with no parameter.
            button.Bind(Button.CommandProperty, new Binding("ApplyCommand"));

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            button.Content = row;

            // The fixed width keeps the names lined up, whatever text Tick holds for each choice.
            var tick = new TextBlock { Width = 14 };
            tick.Bind(TextBlock.TextProperty, new Binding("Tick"));
            row.Children.Add(tick);

            var name = new TextBlock();
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            row.Children.Add(name);

            return button;
        }
    }
}
