/*
 * Builds and edits a tree of tags for a tag manager view, backed by a repository of tags and their
 * item counts. Loading reads every tag once, wraps each in a node, then links nodes to their
 * parents. Commands that change names, merges or deletions write to the repository and rebuild the
 * whole tree. Moves, indents and outdents instead rearrange the live collections and then save the
 * new parent and sibling order. Each node carries its own colour swatches and merge targets, whose
 * actions call back into the manager.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.App.Services;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

public sealed partial class TagManagerViewModel : ViewModelBase
{
    private static readonly string[] TagPalette =
    {
        "#EF5350", // red
        "#EC407A", // pink
        "#AB47BC", // purple
        "#5C6BC0", // indigo
        "#42A5F5", // blue
        "#26A69A", // teal
        "#66BB6A", // green
        "#FFEE58", // yellow
        "#FFA726", // orange
        "#8D6E63" // brown
    };

    /// <summary>
    /// Called with the tag's id and name when the user chooses to browse that tag's items.
    /// </summary>
    private readonly Action<int, string> _browse;
    private readonly IFileDialogService _dialog;

    private readonly IScrapbookRepository _repo;
    private readonly Action _requestClose;

    /// <summary>The nested tag tree — top-level tags with their children under them.</summary>
    public ObservableCollection<TagNodeViewModel> TagTree { get; } = new();

    [ObservableProperty] private string _status = string.Empty;

    public TagManagerViewModel(IScrapbookRepository repo, IFileDialogService dialog, Action<int, string> browse,
        Action requestClose)
    {
        _repo = repo;
        _dialog = dialog;
        _browse = browse;
        _requestClose = requestClose;
        // The tree is filled during construction, so the repository must already be usable here.
        LoadTags();
    }

    /// <summary>
    /// Discards the current nodes and rebuilds them, so expansion, editing state and any held node
    /// references from before are lost.
    /// </summary>
    public void LoadTags()
    {
        TagTree.Clear();
        var all = _repo.GetTagCounts();
        var nodes = new Dictionary<int, TagNodeViewModel>();
        foreach (var tag in all)
        {
            var node = new TagNodeViewModel(tag) { Owner = this };
            PopulateColourOptions(node);
            nodes[tag.TagId] = node;
        }

        // A second pass is needed because a child may come before its parent in the repository's
        // list. A tag whose parent id is missing from the list is placed at the top level instead
        // of being dropped.
        foreach (var tag in all)
        {
            var node = nodes[tag.TagId];
            if (tag.ParentTagId is { } pid && nodes.TryGetValue(pid, out var parent))
                parent.Children.Add(node);
            else
                TagTree.Add(node);
        }

        // Runs last because merge targets depend on the finished tree.
        RefreshMergeOptions();
    }

    /// <summary>Close the manager and browse the items carrying the tag.</summary>
    [RelayCommand]
    private void BrowseTag(TagNodeViewModel node)
    {
        if (node is null) return;
        // Browsing is requested before the manager closes itself.
        _browse(node.TagId, node.Name);
        _requestClose();
    }

    private void PopulateColourOptions(TagNodeViewModel node)
    {
        node.ColourOptions.Clear();
        // The first swatch carries a null colour, which clears the tag's colour.
        node.ColourOptions.Add(new ColourChoiceViewModel(null, () => SetColour(node, null)));
        foreach (var hex in TagPalette)
        {
            node.ColourOptions.Add(new ColourChoiceViewModel(hex, () => SetColour(node, hex)));
        }
    }

    private void SetColour(TagNodeViewModel node, string? color)
    {
        // The repository is written first, and the node's colour changes only if that call
        // returns.
        _repo.SetTagColor(node.TagId, color);
        node.Color = color;
    }

    private void PopulateMergeOptions(TagNodeViewModel node, IEnumerable<TagNodeViewModel> all)
    {
        // Walks the node and all its descendants, so a tag is never offered a merge into itself or
        // into anything nested under it.
        static void Collect(TagNodeViewModel n, HashSet<int> set)
        {
            set.Add(n.TagId);
            foreach (var c in n.Children) Collect(c, set);
        }

        var excluded = new HashSet<int>();
        Collect(node, excluded);
        node.MergeOptions.Clear();
        // Targets are listed by name without regard to case. For example, with siblings "apple"
        // and "Banana", the list shows "apple" first, then "Banana".
        foreach (var target in all.Where(t => !excluded.Contains(t.TagId))
                     .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            node.MergeOptions.Add(new TagMergeOptionViewModel(target.Name, () => Merge(node, target)));
        }
    }

    /// Rebuilds every tag's merge targets from the tree as it stands: after loading, and once a move
    /// has changed which tags sit under which.
    private void RefreshMergeOptions()
    {
        var all = new List<TagNodeViewModel>();
        void Add(IEnumerable<TagNodeViewModel> nodes)
        {
            foreach (var n in nodes) { all.Add(n); Add(n.Children); }
        }
        // Flattens the tree depth-first so every node, nested or not, gets a full target list.
        Add(TagTree);
        foreach (var node in all) PopulateMergeOptions(node, all);
    }

    private void Merge(TagNodeViewModel source, TagNodeViewModel target)
    {
        _repo.MergeTags(source.TagId, target.TagId);
        // A merge changes counts and may remove a tag, so the tree is reloaded rather than
        // patched.
        LoadTags();
        Status = $"Merged “{source.Name}” into “{target.Name}”.";
    }

    /// Begin inline rename and open the name editor.
    [RelayCommand]
    private void BeginRenameTag(TagNodeViewModel node)
    {
        if (node is not null) node.IsEditing = true;
    }

    [RelayCommand]
    private void CancelRenameTag(TagNodeViewModel node)
    {
        if (node is not null) node.IsEditing = false;
    }

    [RelayCommand]
    private void CommitRenameTag(TagNodeViewModel node)
    {
        // Once a commit has cleared IsEditing, a second commit for the same node does nothing.
        if (node is null || !node.IsEditing) return;
        var newName = (node.EditName ?? string.Empty).Trim();
        node.IsEditing = false;
        // An empty name is discarded, and so is a change of case only. For example, renaming
        // "books" to "Books" saves nothing.
        if (newName.Length == 0 || string.Equals(newName, node.Name, StringComparison.OrdinalIgnoreCase)) return;
        _repo.RenameTag(node.TagId, newName);
        LoadTags();
        Status = "Tag renamed.";
    }

    [RelayCommand]
    private void MoveTagUp(TagNodeViewModel node) => MoveTag(node, -1);

    [RelayCommand]
    private void MoveTagDown(TagNodeViewModel node) => MoveTag(node, 1);

    /// Shift a tag up or down within its own sibling group.
    private void MoveTag(TagNodeViewModel node, int delta)
    {
        // Moves within a sibling group do not change which tags sit beneath which, so merge
        // targets are not refreshed here.
        if (node is null) return;
        var siblings = FindSiblings(node);
        // The full sibling order is saved only when the move stayed in range.
        if (Shift(siblings, node, delta))
            _repo.ReorderTags(siblings.Select(t => t.TagId).ToList());
    }

    /// Indent a tag under the tag above it, which becomes its parent.
    [RelayCommand]
    private void DemoteTag(TagNodeViewModel node)
    {
        if (node is null) return;
        var siblings = FindSiblings(node);
        var idx = siblings.IndexOf(node);
        // The first tag in its group has no sibling above it to become its parent.
        if (idx <= 0)
        {
            Status = "Nothing above to group this tag under.";
            return;
        }

        var newParent = siblings[idx - 1];
        // The node is taken out of its old collection before it is added to the new one, so it
        // never appears twice in the tree.
        siblings.Remove(node);
        node.ParentTagId = newParent.TagId;
        // The demoted tag becomes the last child. For example, with siblings A, B, C, demoting C
        // places it after B's existing children.
        newParent.Children.Add(node);
        newParent.IsExpanded = true;
        _repo.UpdateTagParent(node.TagId, newParent.TagId);
        // Only the new parent's child order is saved. The old group's remaining order is unchanged
        // apart from the gap.
        _repo.ReorderTags(newParent.Children.Select(t => t.TagId).ToList());
        RefreshMergeOptions();
        Status = $"Grouped “{node.Name}” under “{newParent.Name}”.";
    }

    /// Move a tag up a level, placing it just after its former parent.
    [RelayCommand]
    private void PromoteTag(TagNodeViewModel node)
    {
        if (node is null || !node.CanPromote || node.ParentTagId is not { } pid) return;
        var parent = FindNodeById(pid);
        if (parent is null) return;
        // The grandparent's group is looked up before any change, while the parent is still in
        // place.
        var grandSiblings = FindSiblings(parent);
        parent.Children.Remove(node);
        // The new parent is the old grandparent, or null when the old parent was at the top level.
        node.ParentTagId = parent.ParentTagId;
        // For example, if the parent is at index 1 of the top level, the promoted tag goes to
        // index 2.
        grandSiblings.Insert(grandSiblings.IndexOf(parent) + 1, node);
        _repo.UpdateTagParent(node.TagId, node.ParentTagId);
        _repo.ReorderTags(grandSiblings.Select(t => t.TagId).ToList());
        RefreshMergeOptions();
        Status = $"Ungrouped “{node.Name}”.";
    }

    /// The collection a tag currently sits in — its parent's children, or the top level.
    private ObservableCollection<TagNodeViewModel> FindSiblings(TagNodeViewModel node)
    {
        // If the recorded parent cannot be found in the tree, the node is treated as top-level.
        if (node.ParentTagId is { } pid)
        {
            var parent = FindNodeById(pid);
            if (parent is not null) return parent.Children;
        }

        return TagTree;
    }

    /// <summary>
    /// Searches depth-first through every root and returns the first node whose id matches.
    /// </summary>
    private TagNodeViewModel? FindNodeById(int id)
    {
        foreach (var root in TagTree)
        {
            var found = FindIn(root, id);
            if (found is not null) return found;
        }

        return null;
    }

    private static TagNodeViewModel? FindIn(TagNodeViewModel node, int id)
    {
        if (node.TagId == id) return node;
        foreach (var child in node.Children)
        {
            var found = FindIn(child, id);
            if (found is not null) return found;
        }

        return null;
    }

    private static bool Shift<T>(ObservableCollection<T> list, T item, int delta)
    {
        var idx = list.IndexOf(item);
        var target = idx + delta;
        // A missing item or an out-of-range target returns false and leaves the list as it was.
        // For example, index 0 with a delta of -1 gives -1, so nothing moves.
        if (idx < 0 || target < 0 || target >= list.Count) return false;
        list.Move(idx, target);
        return true;
    }

    [RelayCommand]
    private async Task DeleteTagNode(TagNodeViewModel node)
    {
        if (node is null) return;
        // The tag is deleted only if the user confirms the dialog.
        if (!await _dialog.ConfirmAsync("Delete tag",
                $"Remove the tag “{node.Name}” from all {node.Count} item(s)? Any tags grouped under it " +
                "move up a level. This can't be undone.",
                "Delete"))
            return;
        _repo.DeleteTag(node.TagId);
        // Reloading picks up whatever structure the repository left after the deletion.
        LoadTags();
        Status = "Tag deleted.";
    }
}

public partial class TagMergeOptionViewModel : ObservableObject
{
    private readonly Action _apply;

    public TagMergeOptionViewModel(string name, Action apply)
    {
        Name = name;
        _apply = apply;
    }

    public string Name { get; }

    [RelayCommand]
    private void Apply() => _apply();
}

/// One node of the tag tree.
public sealed partial class TagNodeViewModel : ViewModelBase
{
    public TagNodeViewModel(TagCount tag)
    {
        TagId = tag.TagId;
        // Name and Color are set through their backing fields, so their change hooks do not run
        // during construction.
        _name = tag.Name;
        Count = tag.Count;
        _color = tag.Color;
        ParentTagId = tag.ParentTagId;
    }

    public int TagId { get; }

    /// The tag's child tags, shown nested under it in the tree.
    public ObservableCollection<TagNodeViewModel> Children { get; } = new();

    [ObservableProperty] private string _name;

    public int Count { get; }

    /// Palette swatches offered by this tag's colour flyout (first is "None").
    public ObservableCollection<ColourChoiceViewModel> ColourOptions { get; } = new();

    /// Other tags this one can be merged into.
    public ObservableCollection<TagMergeOptionViewModel> MergeOptions { get; } = new();

    /// <summary>
    /// Display includes the name, so it must also report a change when the name changes.
    /// </summary>
    partial void OnNameChanged(string value) => OnPropertyChanged(nameof(Display));

    public string Display => $"{Name} ({Count})";

    /// The tag's chosen colour as a hex string, or null for no colour.
    [ObservableProperty] private string? _color;

    /// The tag's parent tag, or null for a top-level tag.
    private int? _parentTagId;

    public int? ParentTagId
    {
        get => _parentTagId;
        set
        {
            // Setting the same value raises no notification. Any change updates CanPromote.
            if (_parentTagId == value) return;
            _parentTagId = value;
            OnPropertyChanged(nameof(CanPromote));
        }
    }

    /// <summary>A tag with a parent can move up a level.</summary>
    public bool CanPromote => ParentTagId is not null;

    partial void OnColorChanged(string? value)
    {
        OnPropertyChanged(nameof(HasColor));
        OnPropertyChanged(nameof(Brush));
    }

    /// Whether the tag has a colour that parses as a valid colour value.
    public bool HasColor => Color is { Length: > 0 } c && Avalonia.Media.Color.TryParse(c, out _);

    /// <summary>
    /// A missing colour, or one that does not parse, gives a transparent brush. A new brush is made
    /// on every read.
    /// </summary>
    public Avalonia.Media.IBrush Brush =>
        Color is { Length: > 0 } c && Avalonia.Media.Color.TryParse(c, out var col)
            ? new Avalonia.Media.SolidColorBrush(col)
            : Avalonia.Media.Brushes.Transparent;

    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editName = string.Empty;

    partial void OnIsEditingChanged(bool value)
    {
        // Entering edit mode seeds the editor with the current name. Leaving edit mode keeps
        // whatever text was typed.
        if (value) EditName = Name;
    }

    /// The tag manager this node belongs to.
    public TagManagerViewModel? Owner { get; set; }
}
