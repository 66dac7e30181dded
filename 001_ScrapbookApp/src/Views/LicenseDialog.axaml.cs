/*
 * Collects a licence key, sends it with the machine name to the licence service's ActivateAsync,
 * and closes with true on success or false on Cancel. Each failure result is turned into a status
 * message, and the key is left selected so the user can retype it. SetBusy locks the inputs while
 * the request is awaiting.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Scrapbook.App.Licensing;

namespace Scrapbook.App.Views;

public partial class LicenseDialog : Window
{
    /// <summary>
    /// Set only by the constructor that takes a service; OnActivate relies on it.
    /// </summary>
    private readonly LicenseService? _service;

    public LicenseDialog()
    {
        InitializeComponent();
    }

    public LicenseDialog(LicenseService service)
    {
        InitializeComponent();
        _service = service;

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = version is null ? "" : $"v{version.ToString(3)}";

        // Focus waits for Opened because the box can't take focus before the window is shown.
        Opened += (_, _) =>
        {
            KeyBox.Focus();
            KeyBox.SelectAll();
        };
    }

    private async void OnActivate(object? sender, RoutedEventArgs e)
    {
        // A null or all-whitespace box trims to length zero and never reaches the service.
        var key = (KeyBox.Text ?? string.Empty).Trim();
        if (key.Length == 0)
        {
            ShowStatus("Enter a key to continue.");
            KeyBox.Focus();
            return;
        }

        SetBusy(true);
        var deviceName = System.Environment.MachineName;
        LicenseResult result;
        try
        {
            // The token cancels the request after 20 seconds; how ActivateAsync reports that
            // depends on the service.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
            result = await _service!.ActivateAsync(key, deviceName, cts.Token);
        }
        finally
        {
            // Runs even if ActivateAsync throws, so the dialog is never left locked.
            SetBusy(false);
        }

        switch (result)
        {
            case LicenseResult.Ok:
                // True tells the caller that activation succeeded.
                Close(true);
                return;
            case LicenseResult.Invalid:
                ShowStatus("That key isn't recognised. Check for typos and try again.");
                break;
            case LicenseResult.Revoked:
                ShowStatus("This key has been revoked. Contact support if this is unexpected.");
                break;
            case LicenseResult.Expired:
                ShowStatus("This key has expired.");
                break;
            case LicenseResult.ActivationLimitReached:
                ShowStatus("The activation limit on this key has been reached. Deactivate another device in your customer portal first.");
                break;
            case LicenseResult.NetworkUnavailable:
                ShowStatus("Couldn't reach the licensing server. Check your connection and try again.");
                break;
            default:
                ShowStatus("Activation failed. Try again, or contact support.");
                break;
        }

        KeyBox.Focus();
        KeyBox.SelectAll();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    private void SetBusy(bool busy)
    {
        OkButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        KeyBox.IsEnabled = !busy;
        // While busy, the controls stay disabled so a second activation can't start during the
        // await.
        Cursor = busy ? new Cursor(StandardCursorType.Wait) : Cursor.Default;
    }

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusText.IsVisible = true;
    }
}
