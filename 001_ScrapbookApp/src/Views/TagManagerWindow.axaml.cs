/*
 * Loads the window markup and, in the full constructor, binds a TagManagerViewModel built from the
 * given repository, dialog service and browse callback.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;
using Scrapbook.Domain;

namespace Scrapbook.App.Views;

public partial class TagManagerWindow : Window
{
    public TagManagerWindow() => InitializeComponent();

    public TagManagerWindow(IScrapbookRepository repo, IFileDialogService dialog,
        System.Action<int, string> browse)
    {
        InitializeComponent();
        // Passing the window's Close method lets the view model close this window itself.
        DataContext = new TagManagerViewModel(repo, dialog, browse, Close);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
