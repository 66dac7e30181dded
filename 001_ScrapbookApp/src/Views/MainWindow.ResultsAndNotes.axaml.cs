/*
 * Builds the window's item and panel controls in code: a saved-result row, a PDF viewer, a notes
 * canvas, a draggable link note and a two-column grid. Bindings in the item builders resolve
 * against each item's DataContext. ListBoxContextBinding lets a control inside an item reach the
 * enclosing ListBox's DataContext instead. Link notes send pointer events from their title bar to
 * window handlers, so that builder is an instance method.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Finds the nearest ListBox ancestor and binds to a path under its DataContext, so an item
    /// control can use list-level state and commands; for example, "IsViewingSet" becomes
    /// "DataContext.IsViewingSet" on that ListBox.
    /// </summary>
    private static Binding ListBoxContextBinding(string path)
    {
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBox)
            }
        };
    }

    private static Control BuildSavedResultItem()
    {
        var root = new DockPanel
        {
            Margin = new Thickness(2)
        };

        // The zero-alpha background keeps the button see-through over the row.
        var removeButton = new Button
        {
            Content = "✕ remove",
            FontSize = 10,
            Padding = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Opacity = 0.7
        };
        root.Children.Add(removeButton);
        DockPanel.SetDock(removeButton, Dock.Right);
        // Visibility and command come from the list's context. The empty Binding on the parameter
        // passes the item's own DataContext, so the command receives the row being removed.
        removeButton.Bind(Visual.IsVisibleProperty, ListBoxContextBinding("IsViewingSet"));
        removeButton.Bind(Button.CommandProperty, ListBoxContextBinding("RemoveFromOpenSetCommand"));
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(removeButton, "Remove from these saved results");

        var stackPanel = new StackPanel();
        root.Children.Add(stackPanel);

        var resultTitle = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        stackPanel.Children.Add(resultTitle);
        resultTitle.Bind(TextBlock.TextProperty, new Binding("Title"));

        // Type and Site share one dimmed line, separated by a bullet.
        var metaRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Opacity = 0.7
        };
        stackPanel.Children.Add(metaRow);

        var typeText = new TextBlock();
        metaRow.Children.Add(typeText);
        typeText.Bind(TextBlock.TextProperty, new Binding("Type"));

        metaRow.Children.Add(new TextBlock { Text = "•" });

        var siteText = new TextBlock();
        metaRow.Children.Add(siteText);
        siteText.Bind(TextBlock.TextProperty, new Binding("Site"));

        return root;
    }

    private static Control BuildPdfViewer()
    {
        return new PdfViewer();
    }

    private static Panel BuildNotesCanvas()
    {
        return new Canvas();
    }

    private Control BuildLinkNote()
    {
        var root = new Border
        {
            Width = 180
        };
        // Each note's color follows the Brush property of its own data item.
        root.Bind(Border.BackgroundProperty, new Binding("Brush"));
        root.BorderBrush = new ImmutableSolidColorBrush(0x88000000u);
        root.BorderThickness = new Thickness(1);
        root.CornerRadius = new CornerRadius(2);
        root.BoxShadow = BoxShadows.Parse("2 2 6 0 #55000000");

        var noteLayout = new DockPanel();
        root.Child = noteLayout;

        var titleControls = new Grid
        {
            Background = new ImmutableSolidColorBrush(0x33000000u),
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"),
            Cursor = new Cursor(StandardCursorType.SizeAll)
        };
        noteLayout.Children.Add(titleControls);
        DockPanel.SetDock(titleControls, Dock.Top);
        // The title bar is the drag handle. The text box is a sibling rather than a child, so
        // pointer events from typing in it never reach these handlers.
        titleControls.PointerPressed += OnLinkNotePointerPressed;
        titleControls.PointerMoved += OnLinkNotePointerMoved;
        titleControls.PointerReleased += OnLinkNotePointerReleased;

        var noteLabel = new TextBlock
        {
            Text = "note",
            FontSize = 11,
            Margin = new Thickness(5, 2, 5, 2),
            Opacity = 0.7
        };
        titleControls.Children.Add(noteLabel);
        Grid.SetColumn(noteLabel, 0);

        var deleteButton = new Button
        {
            Content = "✕",
            FontSize = 11,
            Padding = new Thickness(6, 0, 6, 0),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0)
        };
        titleControls.Children.Add(deleteButton);
        Grid.SetColumn(deleteButton, 1);
        // DeleteCommand is resolved on the note item itself, unlike the saved-result remove
        // button, which uses the list's context.
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));

        var noteBox = new TextBox();
        noteLayout.Children.Add(noteBox);
        // Two-way, so text typed into the note writes back to the item's Text. AcceptsReturn
        // allows multi-line notes.
        noteBox.Bind(TextBox.TextProperty, new Binding("Text") { Mode = BindingMode.TwoWay });
        noteBox.AcceptsReturn = true;
        noteBox.TextWrapping = TextWrapping.Wrap;
        noteBox.MinHeight = 48;
        noteBox.FontSize = 12;
        noteBox.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
        noteBox.BorderThickness = new Thickness(0);

        return root;
    }

    private static Panel BuildTwoColumnPanel()
    {
        var grid = new UniformGrid();
        // Template priority sets two columns as a default that a local value set on the grid still
        // overrides.
        grid.SetValue(UniformGrid.ColumnsProperty, 2, BindingPriority.Template);
        return grid;
    }
}
