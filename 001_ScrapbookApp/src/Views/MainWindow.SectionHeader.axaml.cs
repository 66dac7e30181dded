/*
 * Builds the header control for a section node in the window's tree: a border holding the
 * section's name, an inline rename box, and a context menu. Every control binds to the section
 * object in its data context. The menu entries and the Enter and Escape keys call commands on the
 * section's Owner, and each call passes the section itself as the parameter. The section's
 * IsEditing flag decides whether the name or the rename box is shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Scrapbook.App.Behaviors;
using Scrapbook.App.ViewModels;
using Scrapbook.Data;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    // Header of a section node: the name, or an inline rename box, with the section's context menu.
    private Control BuildSectionHeader()
    {
        // The horizontal padding of 2 is cancelled by the margin of -2, so the background reaches
        // past the text without shifting the name out of line with neighbouring rows.
        var border = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(2, 1, 2, 1),
            Margin = new Thickness(-2, 0, -2, 0),
        };
        // Background comes from the section, so highlighted and plain headers share one
        // template.
        border.Bind(Border.BackgroundProperty, new Binding("Background"));

        var menu = new ContextMenu();
        AddSectionCommand(menu, "Add item", "Owner.AddItemToSectionCommand");

        var addSubSection = AddSectionCommand(menu, "Add sub-section", "Owner.AddSubSectionCommand");
        // Binding IsEnabled to CanHaveSubSection greys this entry out for sections that may not
        // take another level.
        addSubSection.Bind(InputElement.IsEnabledProperty, new Binding("CanHaveSubSection"));

        AddSectionCommand(menu, "Rename", "Owner.BeginRenameCommand");

        var colour = new MenuItem { Header = "Colour" };
        colour.Bind(ItemsControl.ItemsSourceProperty, new Binding("ColourOptions"));
        // The submenu entries come from the section's ColourOptions list, and each option is
        // rendered by BuildItemButton.
        colour.ItemTemplate = new FuncDataTemplate<ColourChoiceViewModel>((choice, _) => BuildItemButton());
        menu.Items.Add(colour);

        menu.Items.Add(new Separator());

        AddSectionCommand(menu, "Move up", "Owner.MoveUpCommand");
        AddSectionCommand(menu, "Move down", "Owner.MoveDownCommand");

        var promote = AddSectionCommand(menu, "Promote (out a level)", "Owner.PromoteSectionCommand");
        promote.Bind(InputElement.IsEnabledProperty, new Binding("CanPromote"));
        ToolTip.SetTip(promote, "Make this sub-section a top-level section");

        var demote = AddSectionCommand(menu, "Demote (under section above)", "Owner.DemoteSectionCommand");
        demote.Bind(InputElement.IsEnabledProperty, new Binding("CanDemote"));
        ToolTip.SetTip(demote, "Nest this section under the one directly above it");

        menu.Items.Add(new Separator());

        AddSectionCommand(menu, "Delete", "Owner.DeleteNodeCommand");

        border.ContextMenu = menu;

        // A Panel places its children on top of each other, so the name and the editor share one
        // spot and the opposite IsEditing bindings show only one of them.
        var panel = new Panel();

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
        name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor"));
        panel.Children.Add(name);

        var editor = new TextBox
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0),
        };
        editor.Bind(TextBox.TextProperty, new Binding("EditName") { Mode = BindingMode.TwoWay });
        editor.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
        // The same IsEditing flag drives FocusOnEdit, so the box should take keyboard focus as
        // soon as a rename begins.
        editor.Bind(FocusOnEdit.FocusedProperty, new Binding("IsEditing"));
        AddRenameKey(editor, "Enter", "Owner.CommitRenameCommand");
        AddRenameKey(editor, "Escape", "Owner.CancelRenameCommand");
        panel.Children.Add(editor);

        border.Child = panel;
        return border;
    }

    /// <summary>
    /// The command path resolves through the section's Owner, and the empty Binding passes the data
    /// context, which is the section itself, as the parameter. One owner command can therefore
    /// serve every header. The item is returned so callers can add enabling bindings or tooltips.
    /// </summary>
    private static MenuItem AddSectionCommand(ContextMenu menu, string header, string commandPath)
    {
        var item = new MenuItem { Header = header };
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        menu.Items.Add(item);
        return item;
    }

    private static void AddRenameKey(TextBox textBox, string gesture, string commandPath)
    {
        var keyBinding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
        // A KeyBinding does not inherit a data context, so the binding uses the text box as its
        // source and walks its DataContext to reach the owner's command.
        keyBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + commandPath) { Source = textBox });
        keyBinding.Bind(KeyBinding.CommandParameterProperty, new Binding("DataContext") { Source = textBox });
        textBox.KeyBindings.Add(keyBinding);
    }
}
