/*
 * Declares the contract for user-facing dialogs and shell actions: picking files, folders, images
 * and zips, prompting for text, confirming, reading the clipboard, and opening paths or URLs
 * outside the app. Most members are asynchronous, while the three void ones return nothing to
 * await. Single-choice pickers return nullable results, so callers must handle null, and
 * multi-choice pickers return lists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Scrapbook.App.Services;

public interface IFileDialogService
{
Task<string?> PickPdfAsync();
Task<string?> PickDocumentAsync();
Task<string?> PickFileAsync(string title);
Task<IReadOnlyList<string>> PickFilesAsync(string title);
Task<string?> PromptForTextAsync(string title, string prompt, string? initialValue = null);
Task<ClipboardContent?> ReadClipboardAsync();
void OpenExternally(string absolutePath);
void OpenUrlExternally(string url);
Task<IReadOnlyList<string>> PickImagesAsync();
Task ShowImageAsync(string title, string absolutePath);
Task<bool> ConfirmAsync(string title, string message, string confirmText = "Continue");
Task<string?> PickFolderAsync(string title);
Task<string?> SaveZipAsync(string title, string suggestedFileName);
Task<string?> SaveHtmlAsync(string title, string suggestedFileName);
Task<string?> PickZipAsync(string title);
void RevealFolder(string folderPath);
/// <summary>
/// The repository and library root are passed in on each call, so the implementation need not hold
/// them itself.
/// </summary>
Task ManageFormTemplatesAsync(Scrapbook.Domain.IScrapbookRepository repo, string libraryRoot);
Task<int?> PickFormTemplateAsync(Scrapbook.Domain.IScrapbookRepository repo, string libraryRoot);
/// <summary>
/// The browse callback takes an int and a string, so the dialog can hand a chosen tag back to the
/// caller.
/// </summary>
Task ManageTagsAsync(Scrapbook.Domain.IScrapbookRepository repo, Action<int, string> browse);
Task ShowSettingsAsync(object settingsViewModel);
Task<CollectionDialogResult?> CreateCollectionAsync();
Task<CollectionDialogResult?> AddCollectionAsync(IReadOnlyList<AvailableCollection> available);
Task<CollectionEntry?> PickCollectionAsync(IReadOnlyList<CollectionEntry> collections, string? preselectId, string title, string prompt, string confirmText);
}
