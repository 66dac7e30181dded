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
using Scrapbook.Data.Repositories;
using Scrapbook.Data.Services;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    private bool _quitDialogActive;
    public MainWindow()
    {
        InitializeComponent();
        Closing += OnWindowClosing;
    }

    /// <summary>
    /// Close() is re-entered from HandleQuitAsync, and the set flag lets that second pass through.
    /// A hidden window closes without prompting.
    /// </summary>
    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_quitDialogActive || !IsVisible)
            return;

        // Closing cannot wait for an async dialog, so the close is cancelled now and repeated once
        // the user has chosen.
        e.Cancel = true;
        _ = HandleQuitAsync();
    }

    private async Task HandleQuitAsync()
    {
        _quitDialogActive = true;
        try
        {
            // The prompt appears only when there are unsaved changes and AutoSaveEnabled is set.
            // Otherwise the window state is saved and the window closes directly.
            if (DataContext is MainWindowViewModel vm
                && vm.HasUnsavedChanges
                && vm.AutoSaveEnabled)
            {
                var choice = await QuitConfirmationWindow.ConfirmAsync(this);
                switch (choice)
                {
                    // Returning leaves the window open, and the finally block clears the flag so
                    // the next close attempt prompts again.
                    case QuitChoice.Cancel:
                        return;
                    case QuitChoice.SaveAndQuit:
                        vm.SaveToDatabaseOnly();
                        break;
                    case QuitChoice.QuitWithoutSaving:
                        break;
                }
            }

            // The state must be saved and hotkeys restored before Close(), because the flag is
            // still set and Close() will not come back here.
            SaveWindowState();
            GlobalHotkeyService.Restore();
            Close();
        }
        finally
        {
            _quitDialogActive = false;
        }
    }

    private void SaveWindowState()
    {
        try
        {
            var settings = new UserSettings(new SettingsRepository(Services.Database.ConnectionFactory));
            // The cast truncates, so a width of 1050.7 is stored as "1050".
            settings.SetString("window.width", ((int)Bounds.Width).ToString());
            settings.SetString("window.height", ((int)Bounds.Height).ToString());
            // A coordinate equal to int.MinValue is not written.
            if (Position.X > int.MinValue)
                settings.SetString("window.x", Position.X.ToString());
            if (Position.Y > int.MinValue)
                settings.SetString("window.y", Position.Y.ToString());
        }
        catch
        {
            // Silently ignore if settings cannot be saved
        }
    }

    /// <summary>
    /// An empty or whitespace-only name, or a cancelled prompt, creates nothing. The name is
    /// trimmed, so "  Recipes " becomes "Recipes".
    /// </summary>
    private async void OnNewCollectionClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        var name = await PromptTextAsync("New collection", "Enter a name for the new collection.", string.Empty);
        if (string.IsNullOrWhiteSpace(name))
            return;

        vm.CreateCollectionCommand.Execute(name.Trim());
    }

    /// <summary>
    /// This acts on SelectedCollection, with its current name prefilled, rather than on the row
    /// whose button raised the event.
    /// </summary>
    private async void OnRenameCollection(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || vm.SelectedCollection is null)
            return;

        var name = await PromptTextAsync("Rename collection", "Enter a new name.", vm.SelectedCollection.Name);
        if (string.IsNullOrWhiteSpace(name))
            return;

        vm.RenameCollectionCommand.Execute(name.Trim());
    }

    /// <summary>
    /// Deletion runs without a confirmation prompt and applies to SelectedCollection.
    /// </summary>
    private void OnDeleteCollection(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm || vm.SelectedCollection is null)
            return;

        vm.DeleteCollectionCommand.Execute(null);
    }

    internal static IDataTemplate CreateFieldRowTemplate()
    {
        return new FuncDataTemplate<object>((_, _) => BuildFieldRow());
    }

    /// <summary>
    /// The remove button is added before the field list so the DockPanel's last child, the list,
    /// fills the remaining width. The remove button's brush has zero alpha, so it is transparent.
    /// </summary>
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
        fields.Bind(ItemsControl.ItemsSourceProperty, new Binding("Fields"));

        var dock = new DockPanel();
        dock.Children.Add(removeButton);
        dock.Children.Add(fields);

        // Alpha 0x0D gives about a 5% black tint.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromUInt32(0x0D000000)),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 2, 0, 2),
            Padding = new Thickness(4),
            Child = dock,
        };
    }

    /// <summary>
    /// All three editors share one Panel cell. The IsTextField, IsCheckbox and IsUpload bindings
    /// decide which one is visible.
    /// </summary>
    private static Control BuildFieldEditor()
    {
        var textField = new StackPanel { Spacing = 1 };
        textField.Bind(IsVisibleProperty, new Binding("IsTextField"));

        var label = new TextBlock { FontSize = 10, Opacity = 0.7 };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        textField.Children.Add(label);

        var valueBox = new TextBox { FontSize = 12 };
        // TwoWay is set explicitly so typed text is written back to Value. Checked uses the same
        // mode.
        valueBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        valueBox.Bind(TextBox.PlaceholderTextProperty, new Binding("Placeholder"));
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
        fileName.Bind(IsVisibleProperty, new Binding("HasUpload"));
        upload.Children.Add(fileName);

        var clearButton = new Button { Content = "✕", FontSize = 10, Padding = new Thickness(5, 0, 5, 0) };
        clearButton.Bind(Button.CommandProperty, new Binding("ClearUploadCommand"));
        clearButton.Bind(IsVisibleProperty, new Binding("HasUpload"));
        upload.Children.Add(clearButton);

        var panel = new Panel { Margin = new Thickness(1) };
        panel.Children.Add(textField);
        panel.Children.Add(checkBox);
        panel.Children.Add(upload);
        return panel;
    }
}
