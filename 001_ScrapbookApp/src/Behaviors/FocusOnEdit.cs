using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace Scrapbook.App.Behaviors;

// One-shot: focus + select-all when a rename editor is armed.
public static class FocusOnEdit
{
    /// <summary>
    /// Setting true while the flag is already true raises no change. The flag must go back to false
    /// before the editor can be armed again.
    /// </summary>
    public static readonly AttachedProperty<bool> FocusedProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("Focused", typeof(FocusOnEdit), false);

    public static bool GetFocused(TextBox element)
        => element.GetValue(FocusedProperty);

    public static void SetFocused(TextBox element, bool value)
        => element.SetValue(FocusedProperty, value);

    static FocusOnEdit()
    {
        // Handle the editor whether it is already in the visual tree or not yet.
        // Focus is deferred to post-layout so the newly built TextBox is focusable.
        FocusedProperty.Changed.AddClassHandler<TextBox>((box, args) =>
        {
            // Clearing the flag does nothing. Only a change to true focuses the box.
            if (!args.GetNewValue<bool>()) return;
            void FocusAndSelectAll() => Dispatcher.UIThread.Post(() =>
            {
                box.Focus();
                box.SelectAll();
            }, DispatcherPriority.Loaded);
            // A box that already has a TopLevel is in the tree, so AttachedToVisualTree would not
            // fire for it.
            if (TopLevel.GetTopLevel(box) is not null)
            {
                FocusAndSelectAll();
                return;
            }
            // Not yet attached: defer until attach, then unsubscribe.
            void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
            {
                // Unsubscribe first so a later detach and re-attach of the same box does not
                // refocus it.
                box.AttachedToVisualTree -= OnAttached;
                FocusAndSelectAll();
            }
            box.AttachedToVisualTree += OnAttached;
        });
    }
}
