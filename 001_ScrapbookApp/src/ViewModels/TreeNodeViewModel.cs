using System;
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

/// <summary>
/// Common base for every row in the main window's library/notebook/section/item tree,
/// holding its name, colour and inline-rename state.
/// </summary>
public abstract partial class TreeNodeViewModel : ViewModelBase
{
    /// <summary>
    /// Filled by the tree builder; empty until then, so a colour picker bound to it shows no
    /// choices.
    /// </summary>
    public ObservableCollection<ColourChoiceViewModel> ColourOptions { get; } = [];

    /// <summary>
    /// Writes the backing fields directly, so no change notifications fire while the node is being
    /// built.
    /// </summary>
    protected TreeNodeViewModel(string name, string? color = null)
    {
        _name = name;
        _color = color;
    }

    /// <summary>The main window's view model.</summary>
    public MainWindowViewModel? Owner { get; set; }

    /// <summary>True when the row is showing a name-entry box instead of its name.</summary>
    [ObservableProperty] private bool _isEditing;

    /// <summary>
    /// Changing this raises Background as well, through OnColorChanged below.
    /// </summary>
    [ObservableProperty]
    private string? _color;

    /// <summary>The row's fill — its colour at a fixed, low opacity (transparent when it has none).</summary>
    public IBrush Background
    {
        get
        {
            string? color = Color;
            // An empty or unparseable colour string falls back to transparent rather than
            // throwing; a fresh brush is built on every read.
            return !string.IsNullOrEmpty(color) && Avalonia.Media.Color.TryParse(color, out Avalonia.Media.Color parsed)
                ? new SolidColorBrush(parsed, 0.35)
                : Brushes.Transparent;
        }
    }

    /// <summary>Whether a branch row's children are shown; ignored by leaf rows.</summary>
    [ObservableProperty] private bool _isExpanded = true;

    /// <summary>The text in the inline name-entry box while editing.</summary>
    [ObservableProperty] private string _editName = string.Empty;

    /// <summary>
    /// The display name; EditName holds the in-progress text, and nothing here copies EditName back
    /// into Name.
    /// </summary>
    [ObservableProperty]
    private string _name;

    /// <summary>
    /// Background is computed from Color, so bindings only refresh if this extra notification is
    /// raised.
    /// </summary>
    partial void OnColorChanged(string? value) => OnPropertyChanged(nameof(Background));

    /// <summary>Seeds the inline-edit text the moment rename mode starts, so the view can select it.</summary>
    partial void OnIsEditingChanged(bool value)
    {
        // Only entering edit mode seeds the text; leaving it keeps EditName as typed.
        if (value)
        {
            EditName = Name;
        }
    }
}

/// <summary>A library — owns its top-level notebooks.</summary>
public sealed partial class LibraryNodeViewModel : TreeNodeViewModel
{
    public LibraryNodeViewModel(string collectionId, string name, string? color, bool isActive) : base(name, color)
    {
        CollectionId = collectionId;
        // Sets the field directly so construction raises no IsActive change notification.
        _isActive = isActive;
    }

    /// <summary>The identifier of the collection this library belongs to.</summary>
    public string CollectionId { get; }

    /// <summary>The collection's database id of this library.</summary>
    public int LibraryId { get; set; }

    /// <summary>The notebooks directly in this library.</summary>
    public ObservableCollection<NotebookNodeViewModel> Notebooks { get; } = [];

    /// <summary>The item types offered when changing this library's default new-item type.</summary>
    public ObservableCollection<DefaultTypeChoiceViewModel> DefaultTypeOptions { get; } = [];

    /// <summary>True for the collection currently being browsed.</summary>
    [ObservableProperty] private bool _isActive;
}

/// <summary>A notebook — owns its top-level sections.</summary>
public sealed class NotebookNodeViewModel : TreeNodeViewModel
{
    public NotebookNodeViewModel(int id, int libraryId, string name, string? color = null) : base(name, color)
    {
        Id = id;
        LibraryId = libraryId;
    }

    public int Id { get; }
    public int LibraryId { get; }

    /// <summary>The sections directly in this notebook.</summary>
    public ObservableCollection<SectionNodeViewModel> Sections { get; } = [];
}

/// <summary>A section — may hold child sections and the items filed directly in it.</summary>
public sealed class SectionNodeViewModel : TreeNodeViewModel
{
    /// <summary>
    /// Depth is supplied by the caller; nothing here checks it against the actual parent chain.
    /// </summary>
    public SectionNodeViewModel(int sectionId, int notebookId, int? parentSectionId, string name, string color, int depth)
        : base(name, color)
    {
        SectionId = sectionId;
        NotebookId = notebookId;
        ParentSectionId = parentSectionId;
        Depth = depth;

        // Keep the flat Nodes list in step with the two child collections.
        Children.CollectionChanged += (_, _) => RebuildNodes();
        // Any add, remove or reorder in either collection rebuilds Nodes in full, so Nodes must
        // never be edited directly or it will be overwritten.
        Items.CollectionChanged += (_, _) => RebuildNodes();
    }

    /// <summary>The database id of this section.</summary>
    public int SectionId { get; }

    /// <summary>The notebook this section lives in.</summary>
    public int NotebookId { get; }

    /// <summary>The parent section's id, or <c>null</c> for a top-level section.</summary>
    public int? ParentSectionId { get; set; }

    /// <summary>The tree level under collection (1) and notebook (2): a top-level section has depth 3, a sub-section 4.</summary>
    public int Depth { get; set; }

    /// <summary>True when another level of sub-sections is allowed under this one.</summary>
    public bool CanHaveSubSection => Depth < 4;

    /// <summary>True when this nested section can be promoted up one level.</summary>
    public bool CanPromote => Depth >= 4;

    /// <summary>True when this section can be demoted one level.</summary>
    public bool CanDemote => Depth == 3 && Children.Count == 0;

    /// <summary>Child sections nested under this one.</summary>
    public ObservableCollection<SectionNodeViewModel> Children { get; } = [];

    /// <summary>The items directly filed in this section.</summary>
    public ObservableCollection<ItemNodeViewModel> Items { get; } = [];

    /// <summary>The row's child rows in display order (its child sections first, then the items filed in it).</summary>
    public ObservableCollection<TreeNodeViewModel> Nodes { get; } = [];

    /// <summary>
    /// Clears and refills rather than patching, so a bound tree sees a reset and re-adds every row;
    /// cost grows with the child count per change.
    /// </summary>
    private void RebuildNodes()
    {
        Nodes.Clear();
        foreach (SectionNodeViewModel child in Children)
        {
            Nodes.Add(child);
        }

        foreach (ItemNodeViewModel item in Items)
        {
            Nodes.Add(item);
        }
    }
}

/// <summary>A leaf item row.</summary>
public sealed class ItemNodeViewModel : TreeNodeViewModel
{
    public ItemNodeViewModel(Item item) : base(item.Title)
    {
        Item = item;
        // Items are leaves, so they start collapsed, unlike the base default of expanded.
        IsExpanded = false;
    }

    public Item Item { get; }

    /// <summary>A small emoji glyph identifying the item's type at a glance in the tree.</summary>
    public string Glyph => Item.Type switch
    {
        ItemType.Article => "📄",
        ItemType.Pdf => "📰",
        ItemType.Note => "🗒️",
        ItemType.Images => "🖼️",
        ItemType.Link => "🔗",
        ItemType.Attachments => "📎",
        ItemType.ScrapbookPage => "🗂️",
        ItemType.Form => "📋",
        ItemType.Clipping => "✂️",
        _ => "•"
    };
}
