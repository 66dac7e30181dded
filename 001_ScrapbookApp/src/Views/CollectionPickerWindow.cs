/*
 * Lists collections in a window, preselects one, and hands the user's pick back through Chosen,
 * which stays null if the window closes through Cancel or any other way without confirming.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Scrapbook.App.Services;
using System.Collections.Generic;
using System.Linq;

namespace Scrapbook.App.Views;

public partial class CollectionPickerWindow : Window
{
    public CollectionEntry? Chosen { get; private set; }

    public CollectionPickerWindow() => InitializeComponent();

    public CollectionPickerWindow(IReadOnlyList<CollectionEntry> collections, string? preselectId, string title, string prompt, string confirmText)
    {
        InitializeComponent();
        Title = title;
        Prompt.Text = prompt;
        ConfirmButton.Content = confirmText;
        List.ItemsSource = collections;
        // If no entry's Id equals preselectId, the first entry is selected instead; an empty list
        // leaves nothing selected.
        List.SelectedItem = collections.FirstOrDefault(c => c.Id == preselectId) ?? collections.FirstOrDefault();
    }

    private void OnListDoubleTapped(object? sender, TappedEventArgs e) => Confirm();
    private void OnConfirm(object? sender, RoutedEventArgs e) => Confirm();
    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    private void Confirm()
    {
        // With no selection, confirming does nothing and the window stays open.
        if (List.SelectedItem is CollectionEntry c)
        {
            Chosen = c;
            Close();
        }
    }
}
