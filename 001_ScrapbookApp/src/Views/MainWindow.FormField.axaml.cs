/*
 * Builds in code the visual tree for one form field of the main window. BuildFieldTemplate wraps a
 * single Panel in a Border and adds every field variant to it as a sibling. Each sibling's
 * IsVisible is bound to its own flag on the data context, so the bound item decides which variants
 * show. Every binding is a relative path and resolves only once a DataContext reaches the returned
 * border. CreateFieldLabel is called once per labelled variant, so each gets its own label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the root Border. Panel lays all its children over the same area, so if two
    /// visibility flags were true at once, those variants would draw on top of each other.
    /// </summary>
    private static Control BuildFieldTemplate()
    {
        var border = new Border
        {
            VerticalAlignment = VerticalAlignment.Top
        };
        // Width is taken exactly from the item, but Height only sets a minimum, so a field whose
        // content needs more room can grow taller than its stated height.
        border.Bind(Layoutable.WidthProperty, new Binding("Width"));
        border.Bind(Layoutable.MinHeightProperty, new Binding("Height"));
        // Adds the "hit" style class while IsHit is true and removes it when false, so styles can
        // mark the field without the template changing.
        border.BindClass("hit", new Binding("IsHit"), null);

        var panel = new Panel
        {
            Margin = new Thickness(2)
        };
        border.Child = panel;

        var renderedText = new ContentControl
        {
            Margin = new Thickness(2)
        };
        renderedText.Bind(ContentControl.ContentProperty, new Binding("RenderedMarkdown"));
        renderedText.Bind(Visual.IsVisibleProperty, new Binding("IsStaticText"));
        panel.Children.Add(renderedText);

        var staticImage = new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(2)
        };
        staticImage.Bind(Image.SourceProperty, new Binding("StaticImage"));
        staticImage.Bind(Visual.IsVisibleProperty, new Binding("IsStaticImage"));
        panel.Children.Add(staticImage);

        var linkButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderThickness = new Thickness(0, 0, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        linkButton.Bind(Visual.IsVisibleProperty, new Binding("IsStaticLink"));
        linkButton.Bind(Button.CommandProperty, new Binding("OpenLinkCommand"));
        // The tooltip shows the Url, while the visible link text comes from StaticText, so the two
        // can differ.
        linkButton.Bind(ToolTip.TipProperty, new Binding("Url"));
        var linkText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF1565C0),
            TextDecorations = TextDecorations.Underline,
            TextWrapping = TextWrapping.Wrap
        };
        linkText.Bind(TextBlock.TextProperty, new Binding("StaticText"));
        linkButton.Content = linkText;
        panel.Children.Add(linkButton);

        var textField = new StackPanel
        {
            Spacing = 2
        };
        textField.Bind(Visual.IsVisibleProperty, new Binding("IsTextField"));
        // Each call returns a new TextBlock. A control can have only one parent, so the text,
        // upload and repeatable panels cannot share one label instance.
        textField.Children.Add(CreateFieldLabel());
        var textBox = new TextBox
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };
        // TwoWay writes the user's typing back into Value. AcceptsReturn follows Multiline, so
        // Enter adds a newline only for multiline fields.
        textBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        textBox.Bind(TextBox.PlaceholderTextProperty, new Binding("Placeholder"));
        textBox.Bind(TextBox.AcceptsReturnProperty, new Binding("Multiline"));
        textField.Children.Add(textBox);
        panel.Children.Add(textField);

        var checkBox = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        checkBox.Bind(Visual.IsVisibleProperty, new Binding("IsCheckbox"));
        // TwoWay keeps Checked in step with the box in both directions. The checkbox shows Label
        // as its own content instead of a separate label.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Checked") { Mode = BindingMode.TwoWay });
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
        panel.Children.Add(checkBox);

        var uploadField = new StackPanel
        {
            Spacing = 3
        };
        uploadField.Bind(Visual.IsVisibleProperty, new Binding("IsUpload"));
        uploadField.Children.Add(CreateFieldLabel());
        var uploadImage = new Image
        {
            Stretch = Stretch.Uniform,
            MaxHeight = 160
        };
        uploadImage.Bind(Image.SourceProperty, new Binding("UploadImage"));
        // The preview needs both the upload panel to be visible and IsImageUpload to be true.
        // Other uploads show only the chooser, the file name and the clear button.
        uploadImage.Bind(Visual.IsVisibleProperty, new Binding("IsImageUpload"));
        uploadField.Children.Add(uploadImage);

        var uploadActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        var chooseButton = new Button
        {
            Content = "Choose…",
            FontSize = 11
        };
        chooseButton.Bind(Button.CommandProperty, new Binding("PickCommand"));
        uploadActions.Children.Add(chooseButton);

        var fileName = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
            Opacity = 0.7,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        fileName.Bind(TextBlock.TextProperty, new Binding("UploadFileName"));
        // The file name and the clear button share the HasUpload flag, so they always appear and
        // hide together.
        fileName.Bind(Visual.IsVisibleProperty, new Binding("HasUpload"));
        uploadActions.Children.Add(fileName);

        var clearButton = new Button
        {
            Content = "✕",
            FontSize = 10,
            Padding = new Thickness(5, 0, 5, 0)
        };
        clearButton.Bind(Button.CommandProperty, new Binding("ClearUploadCommand"));
        clearButton.Bind(Visual.IsVisibleProperty, new Binding("HasUpload"));
        ToolTip.SetTip(clearButton, "Remove");
        uploadActions.Children.Add(clearButton);
        uploadField.Children.Add(uploadActions);
        panel.Children.Add(uploadField);

        var repeatableField = new StackPanel
        {
            Spacing = 3
        };
        repeatableField.Bind(Visual.IsVisibleProperty, new Binding("IsRepeatable"));
        repeatableField.Children.Add(CreateFieldLabel());
        // The ItemsControl draws one row per entry in Rows, using the template from
        // CreateFieldRowTemplate. The add button below only invokes AddRowCommand.
        var rows = new ItemsControl
        {
            ItemTemplate = CreateFieldRowTemplate()
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        repeatableField.Children.Add(rows);

        var addRowButton = new Button
        {
            Content = "+ Add row",
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        addRowButton.Bind(Button.CommandProperty, new Binding("AddRowCommand"));
        repeatableField.Children.Add(addRowButton);
        panel.Children.Add(repeatableField);

        return border;
    }

    /// <summary>
    /// Creates a semibold label bound to the item's Label. It is used by the text, upload and
    /// repeatable variants.
    /// </summary>
    private static TextBlock CreateFieldLabel()
    {
        var label = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        return label;
    }
}
