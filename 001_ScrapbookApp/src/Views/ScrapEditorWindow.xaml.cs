using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using Scrapbook.App.ViewModels;

namespace Scrapbook.App.Views;

public partial class ScrapEditorWindow : Window
{
    public ScrapEditorWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This closes without running SaveCommand, so unsaved edits are dropped.
    /// </summary>
    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
