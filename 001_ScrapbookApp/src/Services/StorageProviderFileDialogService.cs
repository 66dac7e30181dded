using System.Diagnostics;
using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Scrapbook.App.ViewModels;
using Scrapbook.App.Views;
using AvApplication = Avalonia.Application;
using AvButton = Avalonia.Controls.Button;
using AvWindow = Avalonia.Controls.Window;

namespace Scrapbook.App.Services;

/// <summary>Avalonia storage, clipboard and external-process services backing the scrapbook UI actions.</summary>
public sealed class StorageProviderFileDialogService(TopLevel topLevel) : IFileDialogService
{
    /// <summary>Platform clipboard format name for rich text.</summary>
    private const string RtfFormat = "Rich Text Format";

    /// <summary>Window used as the owner for any in-app popup (a dialog form or the collection picker).</summary>
    /// <remarks>
    /// Prefers the window that is actually active at call time, and falls back to the captured top-level.
    /// </remarks>
    private AvWindow? ActiveOwner()
    {
        // The active window wins over the captured top-level, so a popup opened from a secondary
        // window (e.g. an editor) is owned by that window and not the main one.
        if (AvApplication.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d
            && d.Windows.FirstOrDefault(w => w.IsActive) is { } active)
        {
            return active;
        }

        // A non-window top-level (for instance a single-view lifetime) yields null, and callers
        // then show the window unowned.
        return topLevel as AvWindow;
    }

    /// <summary>Shows a dialog once, after the current call stack unwinds, so it coexists with an in-flight editor dialog.</summary>
    /// <remarks>
    /// The menu that opens a dialog is still mid-dispatch when the command runs. Posting defers the open until the stack
    /// has unwound, and doing it here in the service keeps every call site async-void-free.
    /// </remarks>
    private void ShowDialogDeferred(Func<AvWindow> create)
        => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => _ = ShowOwnedAsync(create()), Avalonia.Threading.DispatcherPriority.Background);

    /// <summary>Shows a dialog owned by the active window, so it floats with the app and re-focuses to it on close.</summary>
    /// <remarks>
    /// After the dialog closes, the owner is activated again. Without an owner the window is shown on its own.
    /// </remarks>
    private async Task ShowOwnedAsync(AvWindow window)
    {
        // Any failure while showing is swallowed, because this runs from a posted callback where
        // an exception would have no awaiting caller to reach.
        try
        {
            if (ActiveOwner() is { } owner)
            {
                await window.ShowDialog(owner);
                // Activating the owner after close returns focus to the window that opened the
                // dialog, even if focus moved elsewhere meanwhile.
                owner.Activate();
            }
            else
            {
                window.Show();
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <inheritdoc />
    public async Task<string?> PickPdfAsync()
    {
        IStorageProvider storageProvider = topLevel.StorageProvider;
        FilePickerOpenOptions options = new()
        {
            Title = "Attach a PDF",
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new("PDF documents") { Patterns = new[] { "*.pdf" } },
            },
        };
        IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(options);
        // Null covers both a cancelled picker and a pick with no local file-system path.
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <inheritdoc />
    public async Task<string?> PickDocumentAsync()
    {
        IStorageProvider storageProvider = topLevel.StorageProvider;
        FilePickerOpenOptions options = new()
        {
            Title = "Attach a Word or RTF document",
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new("Word & RTF documents") { Patterns = new[] { "*.docx", "*.rtf" } },
            },
        };
        IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(options);
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <inheritdoc />
    public async Task<string?> PickFileAsync(string title)
    {
        IStorageProvider storageProvider = topLevel.StorageProvider;
        FilePickerOpenOptions options = new() { Title = title, AllowMultiple = false };
        IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(options);
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> PickFilesAsync(string title)
    {
        IStorageProvider storageProvider = topLevel.StorageProvider;
        FilePickerOpenOptions options = new() { Title = title, AllowMultiple = true };
        IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(options);
        // Picked items without a local path (e.g. sandboxed or virtual storage) are dropped, so
        // the list may be shorter than the selection, or empty.
        return files.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToList();
    }

    /// <summary>Platform names under which HTML clipboard content is read.</summary>
    private static readonly string[] HtmlFormats = { "HTML Format", "text/html" };

    /// <inheritdoc />
    public async Task<ClipboardContent?> ReadClipboardAsync()
    {
        IClipboard? clipboard = topLevel.Clipboard;
        if (clipboard is null)
        {
            return null;
        }

        // A null transfer means the clipboard is empty or unreadable. It is reported the same as
        // having no usable content.
        IAsyncDataTransfer? data = await clipboard.TryGetDataAsync();
        if (data is null)
        {
            return null;
        }

        // The order sets precedence: RTF, then HTML, then image, then plain text. The first
        // non-blank match returns, and the finally block still releases the data transfer on every
        // path, including early returns and throws.
        try
        {
            // Rich text in its platform-native RTF format wins.
            string? rtf = await ReadPlatformStringAsync(data, RtfFormat, Encoding.Latin1);
            if (!string.IsNullOrWhiteSpace(rtf))
            {
                return new ClipboardContent(ClipboardContentKind.Rtf, rtf, null);
            }

            // Copied rich text keeps its formatting: ship it as an HTML fragment. Try every known name for the platform's
            // HTML format.
            foreach (string htmlName in HtmlFormats)
            {
                // ExtractFragment receives null when the format is absent, and a blank result
                // moves on to the next name.
                string? html = ClipboardHtml.ExtractFragment(await ReadPlatformStringAsync(data, htmlName, Encoding.UTF8));
                if (!string.IsNullOrWhiteSpace(html))
                {
                    return new ClipboardContent(ClipboardContentKind.Html, html, null);
                }
            }

            // A clipboard holding both an image and text pastes as the image; text is only the fallback when the
            // clipboard holds no image at all.
            byte[]? png = await ReadBitmapPngAsync(data);
            if (png is not null)
            {
                return new ClipboardContent(ClipboardContentKind.Image, null, png);
            }

            string? text = await data.TryGetTextAsync();
            return string.IsNullOrWhiteSpace(text) ? null : new ClipboardContent(ClipboardContentKind.Text, text, null);
        }
        finally
        {
            // The async disposal path is checked first, so a transfer implementing both interfaces
            // is disposed once, asynchronously.
            if (data is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync();
            }
            else if (data is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }

    /// <summary>Reads a platform-native clipboard format (by its raw OS name) as text in the given encoding, or null when absent or empty.</summary>
    private static async Task<string?> ReadPlatformStringAsync(IAsyncDataTransfer data, string platformName, Encoding encoding)
    {
        try
        {
            byte[]? bytes = await data.TryGetValueAsync(DataFormat.CreateBytesPlatformFormat(platformName));
            // Only a non-empty payload counts as present. Trailing NULs are trimmed because
            // platform string formats are often NUL-terminated, and a bare terminator would
            // otherwise read as non-blank text.
            return bytes is { Length: > 0 } ? encoding.GetString(bytes).TrimEnd('\0') : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the clipboard image as PNG bytes, or null when there is none or it can't be read.
    /// </summary>
    private static async Task<byte[]?> ReadBitmapPngAsync(IAsyncDataTransfer data)
    {
        try
        {
            using Bitmap? bitmap = await data.TryGetBitmapAsync();
            if (bitmap is not null)
            {
                using MemoryStream stream = new();
                // Bitmap.Save writes PNG, so callers always get PNG bytes whatever format the
                // clipboard held.
                bitmap.Save(stream);
                return stream.ToArray();
            }
        }
        catch
        {
            // platform image read unavailable
        }

        return null;
    }

    /// <inheritdoc />
    public void OpenExternally(string absolutePath)
    {
        // Only existing local files are handed to the shell. A blank or missing path returns
        // without launching anything.
        if (string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath))
        {
            return;
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // On Windows the path itself is the target, and shell execution picks the
                // associated app.
                Process.Start(new ProcessStartInfo(absolutePath) { UseShellExecute = true });
            }
            else if (OperatingSystem.IsLinux())
            {
                // ArgumentList passes the path as a single argument, so spaces in it need no
                // quoting.
                Process.Start(new ProcessStartInfo("xdg-open") { UseShellExecute = true, ArgumentList = { absolutePath } });
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start(new ProcessStartInfo("open") { UseShellExecute = true, ArgumentList = { absolutePath } });
            }
        }
        catch
        {
            // ignored — nothing sensible to surface if the shell can't open the file
        }
    }

    /// <inheritdoc />
    public void OpenUrlExternally(string url)
    {
        // Only url-looking values are launched: the field accepts arbitrary text (e.g. a note), and a local paste may contain anything.
        if (!LinkCapture.LooksLikeUrl(url))
        {
            return;
        }

        // Surrounding whitespace is trimmed, so the shell receives exactly the URL that passed the
        // check.
        string target = url.Trim();
        try
        {
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            else if (OperatingSystem.IsLinux())
            {
                Process.Start(new ProcessStartInfo("xdg-open") { UseShellExecute = true, ArgumentList = { target } });
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start(new ProcessStartInfo("open") { UseShellExecute = true, ArgumentList = { target } });
            }
        }
        catch
        {
            // ignored — nothing sensible to surface if the shell can't open the URL (no default browser, etc.)
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> PickImagesAsync()
    {
        IStorageProvider storageProvider = topLevel.StorageProvider;
        FilePickerOpenOptions options = new()
        {
            Title = "Add images",
            AllowMultiple = true,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new("Images") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.webp" } },
            },
        };
        IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(options);
        return files.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToList();
    }

    /// <inheritdoc />
    public async Task ShowImageAsync(string title, string absolutePath)
    {
        // Decode from a dedicated file stream.
        Bitmap bitmap;
        try
        {
            using FileStream stream = File.OpenRead(absolutePath);
            // The bitmap is decoded while the stream is open, and the stream is disposed right
            // after. A missing or undecodable file returns without showing a window.
            bitmap = new Bitmap(stream);
        }
        catch
        {
            return; // undecodable/missing file: nothing to show
        }

        Image image = new()
        {
            Source = bitmap,
            Stretch = Avalonia.Media.Stretch.Uniform,
        };

        AvWindow window = new()
        {
            Title = title,
            Width = 900,
            Height = 700,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = image },
        };

        // Click the image or press Escape to dismiss the window; closing it frees the decoded pixels.
        image.PointerPressed += (_, _) => window.Close();
        window.Closed += (_, _) => bitmap.Dispose();
        // Escape closes the viewer. The window has no buttons, so this and clicking the image are
        // the only in-window ways out.
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                window.Close();
            }
        };

        // The viewer is owned by the captured top-level, not the active window, and is awaited
        // only when that top-level is a window.
        if (topLevel is AvWindow owner)
        {
            await window.ShowDialog(owner);
        }
        else
        {
            window.Show();
        }
    }

    /// <inheritdoc />
    public async Task<string?> PickFolderAsync(string title)
    {
        IStorageProvider storageProvider = topLevel.StorageProvider;
        FolderPickerOpenOptions options = new() { Title = title, AllowMultiple = false };
        IReadOnlyList<IStorageFolder> folders = await storageProvider.OpenFolderPickerAsync(options);
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <inheritdoc />
    public async Task<string?> SaveZipAsync(string title, string suggestedFileName)
    {
        IStorageProvider storageProvider = topLevel.StorageProvider;
        FilePickerSaveOptions options = new()
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "zip",
            FileTypeChoices = new List<FilePickerFileType>
            {
                new("Commonplace backup (.zip)") { Patterns = new[] { "*.zip" } },
            },
        };
        IStorageFile? file = await storageProvider.SaveFilePickerAsync(options);
        return file?.TryGetLocalPath();
    }

    /// <inheritdoc />
    public async Task<string?> SaveHtmlAsync(string title, string suggestedFileName)
    {
        IStorageProvider storageProvider = topLevel.StorageProvider;
        FilePickerSaveOptions options = new()
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "html",
            FileTypeChoices = new List<FilePickerFileType>
            {
                new("Web page (.html)") { Patterns = new[] { "*.html", "*.htm" } },
            },
        };
        IStorageFile? file = await storageProvider.SaveFilePickerAsync(options);
        return file?.TryGetLocalPath();
    }

    /// <inheritdoc />
    public async Task<string?> PickZipAsync(string title)
    {
        IStorageProvider storageProvider = topLevel.StorageProvider;
        FilePickerOpenOptions options = new()
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new("Commonplace backup (.zip)") { Patterns = new[] { "*.zip" } },
            },
        };
        IReadOnlyList<IStorageFile> files = await storageProvider.OpenFilePickerAsync(options);
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <inheritdoc />
    public void RevealFolder(string folderPath)
    {
        // Only existing folders are revealed, so a stale path opens nothing.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return;
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // UseShellExecute and a quoted path: explorer.exe doesn't resolve reliably when launched without the shell, and a path with spaces needs its own quotes.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folderPath}\"") { UseShellExecute = true });
            }
            else if (OperatingSystem.IsLinux())
            {
                Process.Start(new ProcessStartInfo("xdg-open") { UseShellExecute = true, ArgumentList = { folderPath } });
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start(new ProcessStartInfo("open") { UseShellExecute = true, ArgumentList = { folderPath } });
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <inheritdoc />
    public async Task<bool> ConfirmAsync(string title, string message, string confirmText = "Continue")
    {
        // Closing the window any way other than the confirm button leaves this false, so dismissal
        // counts as cancel.
        bool confirmed = false;

        AvButton confirmButton = new() { Content = confirmText, MinWidth = 90 };
        // Cancel sits before confirm, so confirm is the rightmost button.
        AvButton cancelButton = new() { Content = "Cancel", MinWidth = 90, IsDefault = false };

        AvWindow dialog = new()
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancelButton, confirmButton },
                    },
                },
            },
        };

        confirmButton.Click += (_, _) =>
        {
            confirmed = true;
            dialog.Close();
        };
        cancelButton.Click += (_, _) =>
        {
            confirmed = false;
            dialog.Close();
        };

        // Owned by the active app window so it floats with the app (no taskbar entry, re-focuses to its owner on close).
        if (ActiveOwner() is { } owner)
        {
            await dialog.ShowDialog(owner);
        }
        else
        {
            dialog.Show();
        }

        return confirmed;
    }

    /// <inheritdoc />
    public async Task<string?> PromptForTextAsync(string title, string prompt, string? initialValue = null)
    {
        // Stays null unless Submit runs, so closing the window or cancelling yields null.
        string? result = null;
        TextBox box = new() { Text = initialValue ?? string.Empty };

        AvButton okButton = new() { Content = "OK", MinWidth = 90, IsDefault = true };
        AvButton cancelButton = new() { Content = "Cancel", MinWidth = 90, IsCancel = true };

        AvWindow dialog = new()
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowInTaskbar = false,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = prompt, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    box,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancelButton, okButton },
                    },
                },
            },
        };

        void Submit()
        {
            string? trimmed = box.Text?.Trim();
            // Whitespace-only input becomes null, the same as cancelling. Any other input returns
            // trimmed, e.g. "  Trip  " gives "Trip".
            result = string.IsNullOrEmpty(trimmed) ? null : trimmed;
            dialog.Close();
        }

        okButton.Click += (_, _) => Submit();
        cancelButton.Click += (_, _) =>
        {
            result = null;
            dialog.Close();
        };
        box.KeyDown += (_, e) =>
        {
            // Enter in the box submits directly, alongside the OK button being the default.
            if (e.Key == Key.Enter)
            {
                Submit();
            }
        };
        // Focus and selection wait for Opened, since the box cannot take focus before the window
        // is shown. Selecting all lets typing replace the initial value.
        dialog.Opened += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };

        // Owned by the active app window so it floats with the app (no taskbar entry, re-focuses to its owner on close).
        if (ActiveOwner() is { } owner)
        {
            await dialog.ShowDialog(owner);
        }
        else
        {
            dialog.Show();
        }

        return result;
    }

    /// <inheritdoc />
    public Task ManageFormTemplatesAsync(Scrapbook.Domain.IScrapbookRepository repo, string libraryRoot)
    { ShowDialogDeferred(() => new FormTemplateGalleryWindow(repo, this, libraryRoot, pickMode: false)); return Task.CompletedTask; }

    /// <inheritdoc />
    public async Task<int?> PickFormTemplateAsync(Scrapbook.Domain.IScrapbookRepository repo, string libraryRoot)
    {
        // pickMode true makes the gallery a picker. Its PickedTemplateId is read after the modal
        // closes and is null when nothing was picked.
        FormTemplateGalleryWindow window = new(repo, this, libraryRoot, pickMode: true);
        // Modal: await resolves once the user picks or cancels the gallery.
        if (topLevel is AvWindow owner)
        { await window.ShowDialog(owner); }
        else { window.Show(); }

        return window.PickedTemplateId;
    }

    /// <inheritdoc />
    public Task ManageTagsAsync(Scrapbook.Domain.IScrapbookRepository repo, Action<int, string> browse)
    { ShowDialogDeferred(() => new TagManagerWindow(repo, this, browse)); return Task.CompletedTask; }

    /// <inheritdoc />
    public Task ShowSettingsAsync(object settingsViewModel)
    { ShowDialogDeferred(() => new SettingsWindow { DataContext = settingsViewModel }); return Task.CompletedTask; }

    /// <inheritdoc />
    public async Task<CollectionDialogResult?> CreateCollectionAsync()
    {
        // Let any in-flight menu/dispatch pointer event unwind first.
        await Task.Yield();
        // Create mode takes no list of existing collections.
        CollectionDialog dialog = new(CollectionDialogMode.Create, null);
        if (topLevel is AvWindow owner)
        { await dialog.ShowDialog(owner); }
        else { dialog.Show(); }

        // Result is read only after ShowDialog completes, so it reflects how the dialog was
        // closed.
        return dialog.Result;
    }

    /// <inheritdoc />
    public async Task<CollectionDialogResult?> AddCollectionAsync(IReadOnlyList<AvailableCollection> available)
    {
        // Yielding lets the pointer event that triggered this unwind before a modal loop starts.
        await Task.Yield();
        CollectionDialog dialog = new(CollectionDialogMode.Add, available);
        if (topLevel is AvWindow owner)
        { await dialog.ShowDialog(owner); }
        else { dialog.Show(); }

        return dialog.Result;
    }

    /// <inheritdoc />
    public async Task<CollectionEntry?> PickCollectionAsync(
        IReadOnlyList<CollectionEntry> collections, string? preselectId, string title, string prompt, string confirmText)
    {
        // Let any in-flight menu/dispatch pointer event unwind first.
        await Task.Yield();
        // preselectId may be null, meaning nothing is preselected.
        CollectionPickerWindow dialog = new(collections, preselectId, title, prompt, confirmText);
        // Owned by the active window, so it floats with the app.
        if (ActiveOwner() is { } owner)
        {
            await dialog.ShowDialog(owner);
        }
        else
        {
            dialog.Show();
        }

        // Chosen is null when the picker closes without a choice.
        return dialog.Chosen;
    }
}
