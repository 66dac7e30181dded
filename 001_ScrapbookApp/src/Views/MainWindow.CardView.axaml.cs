/*
 * Builds one card's visual tree entirely in code and returns it for use as a card view on the main
 * window. No binding sets an explicit source, so every property comes from the DataContext the
 * returned control receives: size, hit state, background, title, kind flags, edit state, text,
 * image, URL and commands. The header's pointer events go to the window's OnCardPointerPressed,
 * OnCardPointerMoved and OnCardPointerReleased handlers, and the grip's go to the OnCardResize
 * handlers. Which body section shows depends on the IsText, IsImage and IsLink flags, and
 * IsEditing switches each text or link section between its display and its editor.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Scrapbook.App.ViewModels;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the view for one card on the board: a header with the title, colour
    /// picker, edit toggle and delete button; a body showing text, image or link;
    /// and a resize grip in the bottom-right corner.
    /// </summary>
    private Control BuildCardView()
    {
        // The outer Border is the control returned, so the card's size, background and hit styling
        // all live on this one element.
        var card = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            BoxShadow = BoxShadows.Parse("2 2 8 0 #44000000"),
        };
        // Width and Height come from the bound data rather than from layout measurement, so
        // changing those values is what resizes the card.
        card.Bind(Border.WidthProperty, new Binding("Width"));
        card.Bind(Border.HeightProperty, new Binding("Height"));
        // BindClass adds the "hit" style class while IsHit is true and removes it when false; the
        // null argument is the optional anchor.
        card.BindClass("hit", new Binding("IsHit"), null);
        card.Bind(Border.BackgroundProperty, new Binding("CardBackgroundBrush"));

        // Row 0 (Auto) holds the header, row 1 (*) gives the body all remaining height, and row 2
        // (Auto) keeps the grip at the bottom.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        card.Child = layout;

        // Header: drag handle with title, colour picker, edit toggle and delete.
        var header = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(0x22, 0, 0, 0)),
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            Cursor = new Cursor(StandardCursorType.SizeAll),
        };
        Grid.SetRow(header, 0);
        // Drag handlers sit on the header grid rather than the whole card, so pointer presses on
        // the body or grip do not start a move.
        header.PointerPressed += OnCardPointerPressed;
        header.PointerMoved += OnCardPointerMoved;
        header.PointerReleased += OnCardPointerReleased;
        layout.Children.Add(header);

        var title = new TextBox
        {
            Margin = new Thickness(3, 0),
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Padding = new Thickness(3, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            PlaceholderText = "Title",
        };
        Grid.SetColumn(title, 0);
        // TwoWay binding writes each edit straight back to Title, with no separate confirm step.
        title.Bind(TextBox.TextProperty, new Binding("Title") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(title, "Card title — click to rename");
        header.Children.Add(title);

        // The flyout lists the card's ColourOptions, each drawn by BuildColorSwatchButton.
        var colourOptions = new ItemsControl
        {
            Width = 150,
            ItemsPanel = new FuncTemplate<Panel?>(BuildColorSwatchPanel),
            ItemTemplate = new FuncDataTemplate<ColourChoiceViewModel>((_, _) => BuildColorSwatchButton()),
        };
        // The item template lambda ignores both of its arguments, so each swatch button is built
        // without reference to its item. It picks up its ColourChoiceViewModel through the item's
        // DataContext.
        colourOptions.Bind(ItemsControl.ItemsSourceProperty, new Binding("ColourOptions"));

        var colourButton = new Button
        {
            FontSize = 11,
            Padding = new Thickness(6, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Content = "🎨",
            Flyout = new Flyout { Content = colourOptions },
        };
        Grid.SetColumn(colourButton, 1);
        ToolTip.SetTip(colourButton, "Card background colour");
        header.Children.Add(colourButton);

        var editButton = new Button
        {
            FontSize = 11,
            Padding = new Thickness(6, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Content = "✎",
        };
        Grid.SetColumn(editButton, 2);
        editButton.Bind(Button.CommandProperty, new Binding("ToggleEditCommand"));
        // BoolConverters.Not hides the edit toggle on image cards, which have no text to edit.
        editButton.Bind(Button.IsVisibleProperty, new Binding("IsImage") { Converter = BoolConverters.Not });
        ToolTip.SetTip(editButton, "Edit / done");
        header.Children.Add(editButton);

        var deleteButton = new Button
        {
            Content = "✕",
            FontSize = 11,
            Padding = new Thickness(6, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        Grid.SetColumn(deleteButton, 3);
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        ToolTip.SetTip(deleteButton, "Delete this card");
        header.Children.Add(deleteButton);

        // Body: text, image or link, depending on the card kind.
        var body = new Panel { Margin = new Thickness(2) };
        Grid.SetRow(body, 1);
        layout.Children.Add(body);

        var textScroller = new ScrollViewer();
        // Inside this scroller the rendered view and the editor bind the same IsEditing value, one
        // through Not. So exactly one of them is visible at any moment.
        textScroller.Bind(ScrollViewer.IsVisibleProperty, new Binding("IsText"));
        var textPanel = new Panel();
        textScroller.Content = textPanel;

        var rendered = new ContentControl { Margin = new Thickness(6) };
        rendered.Bind(ContentControl.ContentProperty, new Binding("RenderedMarkdown"));
        rendered.Bind(ContentControl.IsVisibleProperty, new Binding("IsEditing") { Converter = BoolConverters.Not });
        textPanel.Children.Add(rendered);

        var textEditor = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            FontFamily = new FontFamily("Cascadia Code, Consolas, monospace"),
        };
        // Both this editor and the link title box bind Text two-way, so on a link card Text holds
        // the link's display title.
        textEditor.Bind(TextBox.TextProperty, new Binding("Text") { Mode = BindingMode.TwoWay });
        textEditor.Bind(TextBox.IsVisibleProperty, new Binding("IsEditing"));
        textPanel.Children.Add(textEditor);
        body.Children.Add(textScroller);

        // Uniform stretch scales the picture to fit the body while keeping its aspect ratio, which
        // can leave empty bands.
        var image = new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(2),
        };
        image.Bind(Image.SourceProperty, new Binding("Image"));
        image.Bind(Image.IsVisibleProperty, new Binding("IsImage"));
        body.Children.Add(image);

        var linkPanel = new Panel();
        linkPanel.Bind(Panel.IsVisibleProperty, new Binding("IsLink"));
        body.Children.Add(linkPanel);

        var linkText = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x15, 0x65, 0xC0)),
            TextDecorations = TextDecorations.Underline,
            TextWrapping = TextWrapping.Wrap,
        };
        // The link text shows the card's Text, not its URL; the URL appears only in the button's
        // tooltip and in the edit box.
        linkText.Bind(TextBlock.TextProperty, new Binding("Text"));

        var linkButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = linkText,
        };
        // The button runs OpenLinkCommand and shares the IsEditing/Not pairing used by the text
        // view, so it disappears while the editor below is shown.
        linkButton.Bind(Button.CommandProperty, new Binding("OpenLinkCommand"));
        linkButton.Bind(Button.IsVisibleProperty, new Binding("IsEditing") { Converter = BoolConverters.Not });
        linkButton.Bind(ToolTip.TipProperty, new Binding("Url"));
        linkPanel.Children.Add(linkButton);

        var linkEditor = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(6),
        };
        linkEditor.Bind(StackPanel.IsVisibleProperty, new Binding("IsEditing"));

        var linkTitle = new TextBox
        {
            PlaceholderText = "Title",
            FontSize = 12,
        };
        linkTitle.Bind(TextBox.TextProperty, new Binding("Text") { Mode = BindingMode.TwoWay });
        linkEditor.Children.Add(linkTitle);

        var linkUrl = new TextBox
        {
            PlaceholderText = "https://…",
            FontSize = 12,
        };
        // The URL box binds Url two-way, so changes reach the tooltip and the link command without
        // leaving edit mode.
        linkUrl.Bind(TextBox.TextProperty, new Binding("Url") { Mode = BindingMode.TwoWay });
        linkEditor.Children.Add(linkUrl);
        linkPanel.Children.Add(linkEditor);

        // Resize grip in the bottom-right corner.
        var grip = new Border
        {
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = new SolidColorBrush(Color.FromArgb(0x33, 0, 0, 0)),
            CornerRadius = new CornerRadius(0, 0, 3, 0),
            Cursor = new Cursor(StandardCursorType.BottomRightCorner),
            Child = new TextBlock
            {
                Text = "⤡",
                FontSize = 10,
                Opacity = 0.6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The grip sits in the bottom Auto row and is right-aligned. Its own Press/Moved/Released
        // trio is separate from the header's, so resizing and moving never share a handler.
        Grid.SetRow(grip, 2);
        grip.PointerPressed += OnCardResizePressed;
        grip.PointerMoved += OnCardResizeMoved;
        grip.PointerReleased += OnCardResizeReleased;
        layout.Children.Add(grip);

        // The tree has no data until a DataContext is assigned; until then every binding stays
        // unresolved.
        return card;
    }
}
