using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Scrapbook.App.ViewModels;
using Scrapbook.App.Views;
using Scrapbook.Domain;

namespace Scrapbook.Tests;

/// <summary>Driving the main window headless: clicks, menus, texts.</summary>
internal static class UiKit
{
    /// <summary>The main window over the collection's view model, shown, as App builds it.</summary>
    public static MainWindow ShowWindow(MainWindowViewModel vm)
    {
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>Runs the UI's jobs until <paramref name="done"/> holds (at most about two seconds).</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) { await Task.Delay(20); Dispatcher.UIThread.RunJobs(); }
    }

    public static void Click(Window w, Control c, MouseButton button = MouseButton.Left)
    {
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, button);
        w.MouseUp(p, button);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The tree row of <paramref name="node"/>: the control that carries its menu.</summary>
    public static Control Row(Window w, object node) =>
        w.GetVisualDescendants().OfType<Control>().First(c => c.DataContext == node && c.ContextMenu is not null);

    public static Button Button(Window w, string text) =>
        w.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && b.Content as string == text);

    public static IEnumerable<string> Texts(Visual v) => v.GetVisualDescendants().OfType<TextBlock>()
        .Select(t => t.Text ?? string.Concat(t.Inlines?.OfType<Run>().Select(r => r.Text) ?? []));

    /// <summary>Right-presses the tree row of <paramref name="node"/>; returns its menu, open.</summary>
    public static ContextMenu OpenMenu(Window w, object node)
    {
        var row = Row(w, node);
        Click(w, row, MouseButton.Right);
        Xunit.Assert.True(row.ContextMenu!.IsOpen);
        return row.ContextMenu;
    }

    /// <summary>The tree row of <paramref name="node"/>: runs the command of its menu entry.</summary>
    public static void Menu(Window w, object node, string header)
    {
        var menu = OpenMenu(w, node);
        var item = menu.Items.OfType<MenuItem>().First(m => m.Header as string == header);
        item.Command!.Execute(item.CommandParameter);
        menu.Close();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Types a name into the row's inline box and presses Enter.</summary>
    public static void Rename(Window w, TreeNodeViewModel node, string name)
    {
        w.GetVisualDescendants().OfType<TextBox>().First(t => t.DataContext == node && t.IsEffectivelyVisible).Text = name;
        w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>+ Item in the first section, typed as <paramref name="type"/> in the editor's picker.</summary>
    public static void NewItem(Window w, MainWindowViewModel vm, ItemType type)
    {
        var section = vm.Libraries.Single(l => l.IsActive).Notebooks[0].Sections[0];
        vm.SelectedNode = section;
        Dispatcher.UIThread.RunJobs();
        Click(w, Button(w, "+ Item to " + section.Name));
        w.GetVisualDescendants().OfType<ComboBox>().First(c => c.ItemsSource == vm.Editor.Types).SelectedItem = type;
        Dispatcher.UIThread.RunJobs();
    }
}
