/*
 * Shows a collection dialog whose view model checks the input: confirming stores a non-null result
 * and closes the window, while cancelling closes it and leaves Result null.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;

namespace Scrapbook.App.Views;

public partial class CollectionDialog : Window
{
    public CollectionDialogResult? Result { get; private set; }

    /// <summary>
    /// Cast on each access, so it relies on DataContext holding a CollectionDialogViewModel, which
    /// only the two-argument constructor assigns.
    /// </summary>
    private CollectionDialogViewModel Vm => (CollectionDialogViewModel)DataContext!;

    public CollectionDialog()
    {
        InitializeComponent();
    }

    public CollectionDialog(
        CollectionDialogMode mode,
        IReadOnlyList<AvailableCollection>? available = null)
    {
        InitializeComponent();
        DataContext = new CollectionDialogViewModel(mode, available);
    }

    private void OnConfirm(object? sender, RoutedEventArgs e)
    {
        var result = Vm.Validate();
        // A null from Validate keeps the dialog open and leaves Result unchanged.
        if (result is null) return;
        Result = result;
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
