using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Without this, the controls and styles in MainWindow.axaml never load and the window
        // stays empty.
        AvaloniaXamlLoader.Load(this);
    }
}
