using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Scrapbook.App.ViewModels;

namespace Scrapbook.App.Views;

public partial class MainWindow : Window
{
    private void OnBoardTabPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // A true result marks the press handled, so ancestor handlers do not see it.
        if (vm.BoardNavigator.BeginPointerDown()) e.Handled = true;
    }

    private void OnBoardTabDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Rename begins only when BeginPointerDown allows it and the tab's DataContext is a Board.
        if (!vm.BoardNavigator.BeginPointerDown()) return;
        if (sender is not Control ctrl) return;
        if (ctrl.DataContext is not Board b) return;
        vm.BeginBoardRename(b);
    }

    private static void CancelRenameOnAttach(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is TextBox tb && tb.IsFocused) tb.Focus();
    }

    private void OnBoardTabLostFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // A null Text, or a sender that is not a TextBox, commits an empty string.
        if (sender is TextBox tb) vm.CommitBoardRename(tb.Text ?? "");
        else vm.CommitBoardRename("");
    }

    private void OnBoardTabKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (e.Key == Key.Enter) { e.Handled = true; return; }
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            if (sender is TextBox tb) tb.Focus();
            vm.CancelBoardRename();
        }
    }
}
