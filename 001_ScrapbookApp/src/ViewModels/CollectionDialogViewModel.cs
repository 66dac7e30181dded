using System;
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.App.Services;

namespace Scrapbook.App.ViewModels;

/// <summary>
/// View model for the new-collection dialog. It creates a collection either
/// fresh or by registering an existing folder on disk, and offers colour
/// options — a clear choice plus a handful of soft muted swatches.
/// </summary>
public sealed partial class CollectionDialogViewModel : ViewModelBase
{
    // Soft, muted tones — they read as tags rather than warning lights.
    private static readonly string[] Palette =
    {
        "#EF9A9A", "#F48FB1", "#CE93D8", "#9FA8DA",
        "#90CAF9", "#80CBC4", "#A5D6A7", "#FFE082",
        "#FFCC80", "#BCAAA4",
    };

    public CollectionDialogViewModel(
        CollectionDialogMode mode,
        IReadOnlyList<AvailableCollection>? available = null)
    {
        Mode = mode;

        // The clear option goes in first so it always leads the swatch list; its action sets Color
        // to null rather than to an empty string.
        ColourOptions.Add(new ColourChoiceViewModel(null, () => Color = null));
        foreach (var hex in Palette)
        {
            ColourOptions.Add(new ColourChoiceViewModel(hex, () => Color = hex));
        }

        if (available is not null)
        {
            foreach (var collection in available)
            {
                AvailableCollections.Add(collection);
            }
        }
    }

    public CollectionDialogMode Mode { get; }
    public bool IsCreate => Mode == CollectionDialogMode.Create;
    public bool IsAdd => Mode == CollectionDialogMode.Add;

    public string Heading => IsCreate ? "Create new collection" : "Add existing collection";
    public string ConfirmText => IsCreate ? "Create" : "Add";

    /// <summary>Existing collection folders that aren't registered yet.</summary>
    public ObservableCollection<AvailableCollection> AvailableCollections { get; } = new();

    public ObservableCollection<ColourChoiceViewModel> ColourOptions { get; } = new();

    /// <summary>
    /// The name. Free text when creating; pre-filled from the chosen folder
    /// when adding, but still editable.
    /// </summary>
    [ObservableProperty]
    private string _name = string.Empty;

    /// <summary>The chosen colour, or null for no colour.</summary>
    [ObservableProperty]
    private string? _color;

    [ObservableProperty]
    private AvailableCollection? _selectedAvailable;

    [ObservableProperty]
    private string _status = string.Empty;

    /// <summary>
    /// Built fresh on each read; an empty or unparseable colour gives a transparent brush instead
    /// of throwing.
    /// </summary>
    public IBrush ColorBrush
    {
        get
        {
            var c = Color;
            return c is { Length: > 0 } && Avalonia.Media.Color.TryParse(c, out var parsed)
                ? new SolidColorBrush(parsed)
                : Brushes.Transparent;
        }
    }

    /// <summary>
    /// ColorBrush is computed from Color, so it has to be re-announced whenever Color changes or
    /// the preview stays stale.
    /// </summary>
    partial void OnColorChanged(string? value) => OnPropertyChanged(nameof(ColorBrush));

    /// <summary>
    /// Choosing a folder overwrites whatever name was typed; clearing the selection leaves the name
    /// alone.
    /// </summary>
    partial void OnSelectedAvailableChanged(AvailableCollection? value)
    {
        if (value is not null)
        {
            Name = value.Name;
        }
    }

    /// <summary>Check the form and build the result, or null to stay open.</summary>
    public CollectionDialogResult? Validate()
    {
        if (IsAdd)
        {
            if (SelectedAvailable is null)
            {
                Status = "Pick a collection from the list.";
                return null;
            }

            // A blank name falls back to the folder's own name, so adding never fails for want of
            // a name.
            var chosen = string.IsNullOrWhiteSpace(Name) ? SelectedAvailable.Name : Name.Trim();
            return new CollectionDialogResult
            {
                Name = chosen,
                Folder = SelectedAvailable.Folder,
                Color = Color,
            };
        }

        if (string.IsNullOrWhiteSpace(Name))
        {
            Status = "Enter a name for the collection.";
            return null;
        }

        // An empty Folder marks a fresh collection rather than a registered existing folder.
        return new CollectionDialogResult
        {
            Name = Name.Trim(),
            Folder = string.Empty,
            Color = Color,
        };
    }
}

/// <summary>One swatch in the colour picker. A null <see cref="Color"/> is "none".</summary>
public partial class ColourChoiceViewModel : ObservableObject
{
    private readonly Action _apply;

    public ColourChoiceViewModel(string? color, Action apply)
    {
        Color = color;
        _apply = apply;
        // Same parsing rule as ColorBrush; null, empty or invalid hex all become transparent.
        Brush = color is { Length: > 0 } && Avalonia.Media.Color.TryParse(color, out var parsed)
            ? new SolidColorBrush(parsed)
            : Brushes.Transparent;
    }

    /// <summary>The hex colour, or null for the "no colour" option.</summary>
    public string? Color { get; }

    public IBrush Brush { get; }

    public bool IsClear => Color is null;

    [RelayCommand]
    private void Apply() => _apply();
}
