using Avalonia.Controls;

namespace Scrapbook.App.Views;

/// <summary>
/// The settings window: it hosts <see cref="SettingsView"/>, which takes the SettingsViewModel the
/// caller sets as DataContext.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow() => InitializeComponent();
}
