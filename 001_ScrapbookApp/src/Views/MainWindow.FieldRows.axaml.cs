/*
 * Builds, in code rather than markup, the data template for editable rows. Each row becomes a
 * tinted border holding a remove button docked right and a list of field editors. Each editor
 * stacks a text editor, a checkbox and an upload strip in one panel, and flags on the bound field
 * item decide which of them are visible. All bindings are string paths resolved against the
 * inherited DataContext, so a renamed view-model property fails silently at runtime.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    internal static IDataTemplate CreateFieldRowTemplate()
    {
        // Both template arguments are ignored, so each call builds a fresh control tree and the
        // row item reaches it only as the DataContext.
        return new FuncDataTemplate<object>((_, _) => BuildFieldRow());
    }

    private static Control BuildFieldRow()
    {
        var removeButton = new Button
        {
            Content = "✕",
            FontSize = 10,
            Padding = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
            BorderThickness = new Thickness(0),
        };
        DockPanel.SetDock(removeButton, Dock.Right);
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        ToolTip.SetTip(removeButton, "Remove row");

        var fields = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildFieldEditor()),
        };
        // Each element of the row's Fields collection gets its own editor from BuildFieldEditor.
        fields.Bind(ItemsControl.ItemsSourceProperty, new Binding("Fields"));

        var dock = new DockPanel();
        // The button must be added before the list, because a DockPanel's last child fills the
        // remaining space; the list therefore takes the width left of the button.
        dock.Children.Add(removeButton);
        dock.Children.Add(fields);

        return new Border
        {
            Background = new SolidColorBrush(Color.FromUInt32(0x0D000000)),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 2, 0, 2),
            Padding = new Thickness(4),
            Child = dock,
        };
    }

    private static Control BuildFieldEditor()
    {
        var textField = new StackPanel { Spacing = 1 };
        textField.Bind(IsVisibleProperty, new Binding("IsTextField"));

        var label = new TextBlock { FontSize = 10, Opacity = 0.7 };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        textField.Children.Add(label);

        var valueBox = new TextBox { FontSize = 12 };
        // TwoWay writes user edits back to Value; the checkbox below does the same for Checked.
        valueBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        valueBox.Bind(TextBox.PlaceholderTextProperty, new Binding("Placeholder"));
        // Multiline decides whether Enter inserts a newline in the box.
        valueBox.Bind(TextBox.AcceptsReturnProperty, new Binding("Multiline"));
        textField.Children.Add(valueBox);

        var checkBox = new CheckBox();
        checkBox.Bind(IsVisibleProperty, new Binding("IsCheckbox"));
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("Checked") { Mode = BindingMode.TwoWay });
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));

        var upload = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        upload.Bind(IsVisibleProperty, new Binding("IsUpload"));

        var uploadLabel = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        uploadLabel.Bind(TextBlock.TextProperty, new Binding("Label"));
        upload.Children.Add(uploadLabel);

        var pickButton = new Button { Content = "Choose…", FontSize = 11 };
        pickButton.Bind(Button.CommandProperty, new Binding("PickCommand"));
        upload.Children.Add(pickButton);

        var fileName = new TextBlock { FontSize = 11, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
        fileName.Bind(TextBlock.TextProperty, new Binding("UploadFileName"));
        // HasUpload hides the file name and the clear button until a file has been picked.
        fileName.Bind(IsVisibleProperty, new Binding("HasUpload"));
        upload.Children.Add(fileName);

        var clearButton = new Button { Content = "✕", FontSize = 10, Padding = new Thickness(5, 0, 5, 0) };
        clearButton.Bind(Button.CommandProperty, new Binding("ClearUploadCommand"));
        clearButton.Bind(IsVisibleProperty, new Binding("HasUpload"));
        upload.Children.Add(clearButton);

        // A Panel overlays its children in the same space, so only the visibility bindings keep
        // the three editors apart.
        var panel = new Panel { Margin = new Thickness(1) };
        panel.Children.Add(textField);
        panel.Children.Add(checkBox);
        panel.Children.Add(upload);
        return panel;
    }
}
