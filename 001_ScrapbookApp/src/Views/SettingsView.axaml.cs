/*
 * Avalonia user control whose constructor loads its layout from its compiled XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Scrapbook.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
