using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Scrapbook.App.ViewModels;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    // ─────────────────────────────────────────────────
    // Item templates
    // ─────────────────────────────────────────────────

    private static readonly FuncDataTemplate<object> ImageThumbnailTemplate = new((_, _) =>
    {
        var button = new Button
        {
            Margin = new Thickness(2),
            Padding = new Thickness(2),
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The item is the DataContext here, so the command is read from the nearest ItemsControl
        // ancestor; an ItemsControl placed between the button and the list would be found first.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenImageCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // The command receives this image's AbsolutePath as its parameter.
        button.Bind(Button.CommandParameterProperty, new Binding("AbsolutePath"));
        ToolTip.SetTip(button, "Click to view full size");

        var image = new Image
        {
            Stretch = Stretch.Uniform,
            MaxHeight = 240,
        };
        image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        button.Content = image;

        return button;
    });
}
