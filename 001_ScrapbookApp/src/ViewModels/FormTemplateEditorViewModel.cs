using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.App.Services;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

/// <summary>
/// Edits a form template's header plus its absolute-positioned elements.
/// Document-wide actions (add element, add row field, save header) live
/// here; per-element work lives in FormTemplateElementViewModel or in
/// FormTemplateEditorWindow, which hosts this view-model.
/// </summary>
public partial class FormTemplateEditorViewModel : ObservableObject
{
    public const string TemplateStoreRoot = "files/form-template";

    // Placeholder size when an element is added, until it is dragged/resized.
    private const double DefaultWidth = 240;
    private const double DefaultHeight = 120;

    private readonly IScrapbookRepository _repo;
    private readonly IFileDialogService _fileDialog;
    private readonly string _libraryRoot;

    public int TemplateId { get; }

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _description;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PageBackgroundBrush))]
    private string? _pageColor; // becomes the page designer background

    /// <summary>The background shown behind grid-placed elements.</summary>
    public Avalonia.Media.IBrush PageBackgroundBrush =>
        !string.IsNullOrWhiteSpace(PageColor)
            ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(PageColor!))
            : new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(250, 250, 250));
    public ObservableCollection<FormTemplateElementViewModel> Elements { get; } = new();

    /// <summary>Swatches for the template background.</summary>
    public ObservableCollection<ColourChoiceViewModel> PageColourOptions { get; } = new();

    // A small 10-swatch palette (no free picker, per the design).
    private static readonly string[] Palette =
    {
        "#EF9A9A", "#F48FB1", "#CE93D8", "#9FA8DA", "#90CAF9",
        "#80CBC4", "#A5D6A7", "#FFE082", "#FFCC80", "#BCAAA4",
    };

    [ObservableProperty] private string _status = string.Empty;

    // ----- Designer grid -----

    /// <summary>The designer's grid cell is this many pixels, both axes.</summary>
    public int GridSize => 20;

    [ObservableProperty] private bool _showGrid = true;

    [ObservableProperty] private bool _snapToGrid = true;

    /// <summary>Rounds a position/size to the nearest grid line, or leaves it.</summary>
    public double Snap(double value) =>
        SnapToGrid ? Math.Round(value / GridSize) * GridSize : value;

    public FormTemplateEditorViewModel(
        IScrapbookRepository repo, IFileDialogService fileDialog,
        string libraryRoot, FormTemplate template)
    {
        _repo = repo;
        _fileDialog = fileDialog;
        _libraryRoot = libraryRoot;

        TemplateId = template.Id;
        _name = template.Name;
        _description = template.Description;
        _pageColor = template.PageColor;

        PopulatePageColourOptions();

        LoadElements();
    }

    private void LoadElements()
    {
        Elements.Clear();
        var all = _repo.GetTemplateElements(TemplateId);

        // Top-level fields, plus children grouped under their row field.
        var childrenByParent = all
            .Where(e => e.ParentElementId != null)
            .GroupBy(e => e.ParentElementId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Only top-level elements go into Elements; children reach the designer solely through
        // their parent's ChildFields.
        foreach (var e in all.Where(e => e.ParentElementId == null))
        {
            var vm = NewElementVm(e);
            // Child rows are attached only to repeatable lists. Children of any other parent are
            // not loaded into the designer. Ties in ZOrder fall back to Id, so the order stays
            // stable.
            if (vm.IsRepeatable && childrenByParent.TryGetValue(e.Id, out var children))
                foreach (var child in children.OrderBy(k => k.ZOrder).ThenBy(k => k.Id))
                    vm.ChildFields.Add(NewElementVm(child));
            Elements.Add(vm);
        }
    }

    private FormTemplateElementViewModel NewElementVm(FormTemplateElement e)
    {
        // Only a top-level static image has a file to preview.
        var fullPath = e.Kind == FieldKind.StaticImage && !string.IsNullOrWhiteSpace(e.FilePath)
            ? Path.Combine(_libraryRoot, e.FilePath!.Replace('/', Path.DirectorySeparatorChar))
            : null;
        var vm = new FormTemplateElementViewModel(
            e, fullPath, PersistElement, DeleteElement);
        // A static-text label shows its rendered Markdown everywhere but
        // its editor; render it now and again whenever its text is saved.
        if (vm.IsStaticText)
            vm.RenderedMarkdown = MarkdownRenderer.Render(vm.Text, _libraryRoot);
        PopulateElementColourOptions(vm);
        return vm;
    }

    // ----- Colour -----

    private void PopulatePageColourOptions()
    {
        PageColourOptions.Clear();
        // The first choice carries no colour and clears the background back to the default light
        // grey.
        PageColourOptions.Add(new ColourChoiceViewModel(null, () => SetPageColour(null)));
        foreach (var color in Palette)
        {
            PageColourOptions.Add(new ColourChoiceViewModel(color, () => SetPageColour(color)));
        }
    }

    private void PopulateElementColourOptions(FormTemplateElementViewModel vm)
    {
        vm.ColourOptions.Clear();
        // Each element gets its own choices whose actions apply only to that element.
        vm.ColourOptions.Add(new ColourChoiceViewModel(null, () => vm.ApplyColour(null)));
        foreach (var color in Palette)
        {
            vm.ColourOptions.Add(new ColourChoiceViewModel(color, () => vm.ApplyColour(color)));
        }
    }

    private void SetPageColour(string? color)
    {
        // Setting the colour refreshes the page brush through NotifyPropertyChangedFor. The header
        // is then saved right away, with no separate save step.
        PageColor = color;
        SaveHeader();
        Status = color == null ? "Background cleared." : "Background set.";
    }

    // ---------- Element management ----------

    private int NextZOrder() => Elements.Count == 0 ? 0 : Elements.Max(e => e.ZIndex) + 1;

    private static string NewFieldKey() =>
        "field_" + Guid.NewGuid().ToString("N")[..8];

    private FormTemplateElementViewModel AddElement(
        FieldKind kind, string title, string? text, string? url, string? relImagePath)
    {
        // Cascade new elements slightly so they don't stack exactly.
        var offset = (Elements.Count * 24) % 240;
        var element = new FormTemplateElement
        {
            TemplateId = TemplateId,
            Kind = kind,
            FieldKey = NewFieldKey(),
            X = 20 + offset,
            Y = 20 + offset,
            Width = DefaultWidth,
            Height = kind == FieldKind.RepeatableList ? 220 : DefaultHeight,
            ZOrder = NextZOrder(),
            Title = title,
            Text = text,
            Url = url,
            FilePath = relImagePath,
        };
        // The repository's id is written back before the view-model is built, so later saves and
        // deletes target this row.
        element.Id = _repo.AddTemplateElement(element);

        var vm = NewElementVm(element);
        Elements.Add(vm);
        return vm;
    }

    [RelayCommand]
    private void AddLabel()
    {
        var vm = AddElement(FieldKind.StaticText, "Label", "New label", null, null);
        vm.IsEditing = true; // open the Markdown editor straight away
        Status = "Label added — type Markdown, then click ✓.";
    }

    [RelayCommand]
    private void AddStaticLink()
    {
        var vm = AddElement(FieldKind.StaticLink, "Link", "Link text", "https://", null);
        vm.IsEditing = true;
        Status = "Static link added — set its text and URL.";
    }

    [RelayCommand]
    private async Task AddStaticImage()
    {
        var files = await _fileDialog.PickImagesAsync();
        if (files.Count == 0) return;
        var path = await CopyImageIntoStore(files[0]);
        if (path == null) return;

        AddElement(FieldKind.StaticImage, "Image", null, null, path);
        Status = "Static image added.";
    }

    [RelayCommand]
    private void AddTextField()
    {
        var vm = AddElement(FieldKind.TextField, "Text", null, null, null);
        vm.IsEditing = true; // open the label editor so the field gets named
        Status = "Text field added — set its label, then click ✓.";
    }

    [RelayCommand]
    private void AddCheckbox()
    {
        var vm = AddElement(FieldKind.Checkbox, "Done", null, null, null);
        // The shorter height is committed at once so the stored row matches what the designer
        // shows.
        vm.Height = 70; // a checkbox is a single field row, not a tall box
        vm.CommitGeometry();
        vm.IsEditing = true;
        Status = "Checkbox added — set its label, then click ✓.";
    }

    [RelayCommand]
    private void AddFileUpload()
    {
        var vm = AddElement(FieldKind.FileUpload, "File", null, null, null);
        vm.IsEditing = true;
        Status = "File-upload field added — set its label, then click ✓.";
    }

    [RelayCommand]
    private void AddImageUpload()
    {
        var vm = AddElement(FieldKind.ImageUpload, "Image", null, null, null);
        vm.IsEditing = true;
        Status = "Image-upload field added — set its label, then click ✓.";
    }

    [RelayCommand]
    private void AddRepeatable()
    {
        AddElement(FieldKind.RepeatableList, "List", null, null, null);
        Status = "Repeatable list added — use its + buttons to add fields to the row.";
    }

    /// <summary>Adds a field inside a repeatable-list container. Called from
    /// the dropdown the container's own + button opens (wired in code-behind).</summary>
    public void AddChildField(FormTemplateElementViewModel repeatable, FieldKind kind, string title)
    {
        var child = new FormTemplateElement
        {
            TemplateId = TemplateId,
            ParentElementId = repeatable.ElementId,
            Kind = kind,
            FieldKey = NewFieldKey(),
            Width = DefaultWidth,
            Height = DefaultHeight,
            ZOrder = repeatable.ChildFields.Count,
            Title = title,
        };
        child.Id = _repo.AddTemplateElement(child);

        repeatable.ChildFields.Add(NewElementVm(child));
        Status = "Row field added.";
    }

    private void PersistElement(FormTemplateElementViewModel vm)
    {
        _repo.UpdateTemplateElement(vm.ToElement(TemplateId));
        // Keep a static-text label's rendered Markdown in step with its text.
        if (vm.IsStaticText)
            vm.RenderedMarkdown = MarkdownRenderer.Render(vm.Text, _libraryRoot);
        TouchUpdated();
    }

    private void DeleteElement(FormTemplateElementViewModel vm)
    {
        // The row is removed before the image file, so a file that cannot be deleted never leaves
        // a row pointing at nothing.
        _repo.DeleteTemplateElement(vm.ElementId);

        if (vm.IsStaticImage) DeleteImageFile(vm.FilePath);

        if (vm.ParentElementId is { } parentId)
        {
            // Parents are searched only among top-level elements, matching how LoadElements nests
            // children one level deep.
            var parent = Elements.FirstOrDefault(e => e.ElementId == parentId);
            parent?.ChildFields.Remove(vm);
        }
        else
        {
            Elements.Remove(vm);
        }

        TouchUpdated();
        Status = "Element deleted.";
    }

    /// <summary>Raises a top-level element above every other one.</summary>
    public void BringElementToFront(FormTemplateElementViewModel vm)
    {
        if (vm.ParentElementId != null) return; // child fields are ordered, not stacked

        var top = Elements.Count == 0 ? 0 : Elements.Max(e => e.ZIndex);
        // An element already on top is not rewritten, which avoids a needless save and timestamp
        // bump.
        if (vm.ZIndex >= top) return;

        // Raising by one above the current maximum keeps every other element's z-order unchanged.
        vm.ZIndex = top + 1;
        PersistElement(vm);
    }

    // ---------- Header ----------

    [RelayCommand]
    private void SaveHeader()
    {
        var t = new FormTemplate
        {
            Id = TemplateId,
            Name = string.IsNullOrWhiteSpace(Name) ? "Untitled template" : Name.Trim(),
            Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
            PageColor = string.IsNullOrWhiteSpace(PageColor) ? null : PageColor,
            UpdatedUtc = DateTime.UtcNow,
        };
        _repo.UpdateTemplate(t);
        Status = "Template saved.";
    }

    /// <summary>Bumps the template's updated time after an element change.</summary>
    private void TouchUpdated()
    {
        // This writes the whole header with the current unsaved name, description and colour, so
        // any element edit also saves header edits in progress.
        _repo.UpdateTemplate(new FormTemplate
        {
            Id = TemplateId,
            Name = string.IsNullOrWhiteSpace(Name) ? "Untitled template" : Name.Trim(),
            Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
            PageColor = string.IsNullOrWhiteSpace(PageColor) ? null : PageColor,
            UpdatedUtc = DateTime.UtcNow,
        });
    }

    // ---------- Files ----------

    /// <summary>Copies a static image into files/form-template/{id}/ and
    /// returns the library-relative POSIX path. Done off the UI thread.
    /// A throw here would otherwise surface as an unexplained *crash* of the
    /// whole app rather than a failed add, so it is caught and reported.</summary>
    private async Task<string?> CopyImageIntoStore(string source)
    {
        try
        {
            var relDir = $"{TemplateStoreRoot}/{TemplateId}";
            var absDir = Path.Combine(_libraryRoot, relDir.Replace('/', Path.DirectorySeparatorChar));
            // Set inside the background lambda and read only after the await, so it is never
            // returned while still empty on success.
            var rel = string.Empty;

            await Task.Run(() =>
            {
                Directory.CreateDirectory(absDir);
                // Four-digit prefix by count, the same scheme as scrapbook pages.
                var count = Directory.GetFiles(absDir).Length;
                var fileName = $"{count:D4}_{Path.GetFileName(source)}";
                // With overwrite off, a name that already exists throws. The catch below reports
                // that as a failed add rather than replacing an image another element uses.
                File.Copy(source, Path.Combine(absDir, fileName), overwrite: false);
                rel = relDir + "/" + fileName;
            });
            return rel;
        }
        catch (Exception ex)
        {
            // Status is set after the await resumes, so the user sees the reason the image was not
            // added.
            CrashLogger.Write("Template.CopyImage", ex);
            Status = "Couldn't add that image: " + ex.Message;
            return null;
        }
    }

    /// <summary>Safely removes a template image file from the library.</summary>
    private void DeleteImageFile(string? relativeFilePath)
    {
        if (string.IsNullOrWhiteSpace(relativeFilePath)) return;

        var fullRoot = Path.GetFullPath(Path.Combine(_libraryRoot, "files"));
        var full = Path.GetFullPath(Path.Combine(
            _libraryRoot, relativeFilePath.Replace('/', Path.DirectorySeparatorChar)));
        // Only paths that resolve inside the library's files folder are deleted, so a stored path
        // whose ".." segments lead elsewhere is left alone. The comparison ignores case.
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) return;
        if (!File.Exists(full)) return;

        // The database row is already gone by now, so a failed delete only leaves a stray file
        // behind and is not reported.
        try { File.Delete(full); } catch { /* file may be locked; row is gone */ }
    }
}
