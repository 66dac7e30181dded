/*
 * Keeps an observable list of form templates in step with the repository and tracks which template
 * is selected. Reload rebuilds the list from the repository and restores the earlier selection by
 * Id. Create and delete both write to the repository and then call Reload. Deletion needs a
 * selection, is refused while forms still use the template, and otherwise asks for confirmation
 * through the dialog service.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.App.Services;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

/// <summary>
/// Manages the library of reusable form templates.
/// </summary>
public partial class FormTemplateGalleryViewModel : ObservableObject
{
    private readonly IScrapbookRepository _repo;
    private readonly IFileDialogService _fileDialog;

    public ObservableCollection<FormTemplate> Templates { get; } = new();

    /// <summary>True when the window was opened focused on choosing a template (vs. plain management).</summary>
    public bool PickMode { get; }

    /// <summary>
    /// A new selection raises the HasSelection change and re-checks whether DeleteTemplateCommand
    /// can run.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(nameof(DeleteTemplateCommand))]
    private FormTemplate? _selectedTemplate;

    [ObservableProperty] private string _status = string.Empty;

    public bool HasSelection => SelectedTemplate is not null;

    public FormTemplateGalleryViewModel(IScrapbookRepository repo, IFileDialogService fileDialog, bool pickMode)
    {
        _repo = repo;
        _fileDialog = fileDialog;
        PickMode = pickMode;
        Reload();
    }

    public void Reload()
    {
        // The selection is found again by Id rather than by reference, and it becomes null if that
        // template no longer exists.
        int? previouslySelected = SelectedTemplate?.Id;
        Templates.Clear();
        foreach (var t in _repo.GetTemplates())
        {
            Templates.Add(t);
        }
        if (previouslySelected is { } id)
        {
            SelectedTemplate = Templates.FirstOrDefault(t => t.Id == id);
        }
        Status = Templates.Count == 0 ? "No templates yet — create one to get started." : string.Empty;
    }

    /// <summary>
    /// Creates a new (empty) template, selects it, and returns it.
    /// </summary>
    public FormTemplate CreateTemplate()
    {
        var created = new FormTemplate { Name = "New form template" };
        created.Id = _repo.AddTemplate(created);
        Reload();
        // If the reloaded list lacks the new Id, the unreloaded instance is selected instead.
        SelectedTemplate = Templates.FirstOrDefault(t => t.Id == created.Id) ?? created;
        return created;
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DeleteTemplate()
    {
        // The selection is copied before any await, so every later step acts on the same template.
        var t = SelectedTemplate;
        if (t is null)
        {
            return;
        }
        // A count of 1 reads "1 form", and a count of 3 reads "3 forms".
        int referencing = _repo.CountFormsUsingTemplate(t.Id);
        if (referencing > 0)
        {
            await _fileDialog.ConfirmAsync(
                "Can't delete template",
                $"“{t.Name}” is used by {referencing} form{(referencing == 1 ? "" : "s")}. "
                + "Delete those forms first, then try again.",
                "OK");
            return;
        }
        if (!await _fileDialog.ConfirmAsync("Delete template", $"Delete the template “{t.Name}”? This can't be undone.", "Delete"))
        {
            return;
        }
        _repo.DeleteTemplate(t.Id);
        Reload();
        Status = "Template deleted.";
    }
}
