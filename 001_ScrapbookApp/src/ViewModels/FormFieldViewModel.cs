using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

/// <summary>
/// One template element placed on the viewport. Static elements (text, image,
/// link) are rendered as-is; field elements carry an editable <see cref="Value"/>
/// (and, for uploads, a <see cref="UploadPath"/>) that is saved into the item.
/// An element with children (a repeater) also carries a <see cref="Rows"/>
/// collection of edit-in-place rows.
/// </summary>
public partial class FormFieldViewModel : ObservableObject
{
    public int ElementId { get; }
    public int RowIndex { get; }
    public FieldKind Kind { get; }
    public string FieldKey { get; }

    public bool IsStaticText => Kind == FieldKind.StaticText;
    public bool IsStaticImage => Kind == FieldKind.StaticImage;
    public bool IsStaticLink => Kind == FieldKind.StaticLink;
    public bool IsTextField => Kind == FieldKind.TextField;
    public bool IsCheckbox => Kind == FieldKind.Checkbox;
    public bool IsFileUpload => Kind == FieldKind.FileUpload;
    public bool IsImageUpload => Kind == FieldKind.ImageUpload;
    public bool IsRepeatable => Kind == FieldKind.RepeatableList;
    public bool IsUpload => Kind == FieldKind.FileUpload || Kind == FieldKind.ImageUpload;
    public bool ShowLabel =>
        (Kind == FieldKind.TextField || Kind == FieldKind.FileUpload || Kind == FieldKind.ImageUpload ||
         Kind == FieldKind.RepeatableList) && !string.IsNullOrWhiteSpace(Label);

    public double X { get; }
    public double Y { get; }
    public double Width { get; }
    public double Height { get; }
    public int ZIndex { get; }

    public string? Label { get; }
    public string? StaticText { get; }
    public string? Url { get; }
    public bool Multiline { get; }
    public string? Placeholder { get; }

    /// <summary>The template elements of a repeater's children.</summary>
    public IReadOnlyList<FormTemplateElement> ChildElements { get; }

    /// <summary>Repeater rows — empty on every other field.</summary>
    public ObservableCollection<FormRowViewModel> Rows { get; } = new();

    public FormFieldViewModel(FormTemplateElement element, int rowIndex, FormValue? value,
        IReadOnlyList<FormTemplateElement> childElements,
        Action<FormFieldViewModel>? onChanged,
        Func<FormFieldViewModel, Task>? onPick,
        Action<string>? onOpenUrl,
        Action<FormFieldViewModel>? onAddRow)
    {
        ElementId = element.Id;
        RowIndex = rowIndex;
        Kind = element.Kind;
        FieldKey = element.FieldKey;
        X = element.X;
        Y = element.Y;
        Width = element.Width;
        Height = element.Height;
        ZIndex = element.ZOrder;

        Label = element.Title;
        StaticText = element.Text;
        Url = element.Url;
        // A null child list is replaced by an empty array so callers can enumerate it without
        // checks.
        ChildElements = childElements ?? Array.Empty<FormTemplateElement>();

        _onChanged = onChanged;
        _onPick = onPick;
        _onOpenUrl = onOpenUrl;
        _onAddRow = onAddRow;

        var (multiline, placeholder) = ReadConfig(element.Config);
        Multiline = multiline;
        Placeholder = placeholder;

        // The backing fields are written directly and the generated change hooks are not raised,
        // so loading a stored value triggers no save. Without a value, Value stays null and
        // Checked stays false.
        _suppress = true;
        if (value is not null)
        {
            _value = value.Text;
            _checked = value.Bool ?? false;
            _uploadPath = value.FilePath;
        }
        _suppress = false;

        // Text fields save as the user types, but only after a short pause so
        // a big paragraph isn't written to the database per keystroke.
        if (Kind == FieldKind.TextField)
        {
            // Every keystroke restarts this timer, so a save happens 600 ms after the last change.
            // Only text fields get one; elsewhere _debounce stays null.
            _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _debounce.Tick += (_, _) =>
            {
                // Stopped on the first tick so a single pause produces a single save.
                _debounce.Stop();
                _onChanged?.Invoke(this);
            };
        }
    }

    private static (bool Multiline, string? Placeholder) ReadConfig(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return (false, null);
        }
        // Malformed config JSON falls back to the same defaults as a missing config instead of
        // failing the field.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only a literal JSON true turns on multiline; the string "true" or 1 do not.
            var multiline = root.TryGetProperty("multiline", out var m) && m.ValueKind == JsonValueKind.True;
            var placeholder = root.TryGetProperty("placeholder", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;
            return (multiline, placeholder);
        }
        catch
        {
            return (false, null);
        }
    }

    /// <summary>The stored value for saving — the element id names the field.</summary>
    public FormValue ToValue(int itemId)
    {
        var v = new FormValue
        {
            ItemId = itemId,
            ElementId = ElementId,
            RowIndex = RowIndex,
        };
        // Whitespace-only text is stored as null, so clearing a field removes its text rather than
        // keeping blanks.
        v.Text = string.IsNullOrWhiteSpace(Value) ? null : Value;
        // Only checkboxes store a boolean; every other kind writes null, even if Checked was set.
        v.Bool = Kind == FieldKind.Checkbox ? Checked : null;
        v.FilePath = UploadPath;
        return v;
    }

    public void SetUpload(string? relPath, Bitmap? image)
    {
        // Setting path and image separately notifies twice; suppress the save
        // on the first so it doesn't write a half-updated state.
        _suppress = true;
        UploadPath = relPath;
        _suppress = false;
        // By this point _suppress is off, yet nothing here saves on an image change; the explicit
        // call below makes exactly one save.
        UploadImage = image;
        _onChanged?.Invoke(this);
    }

    /// <summary>The upload's path, relative to the item's folder.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpload))]
    [NotifyPropertyChangedFor(nameof(UploadFileName))]
    private string? _uploadPath;

    /// <summary>The upload's thumbnail.</summary>
    [ObservableProperty]
    private Bitmap? _uploadImage;

    /// <summary>A field is highlighted when a search lands on it.</summary>
    [ObservableProperty]
    private bool _isHit;

    private DispatcherTimer? _hitTimer;

    /// <summary>
    /// Flash the field for a search hit. The highlight runs for three and a
    /// half seconds and then clears.
    /// </summary>
    public void FlashHit()
    {
        IsHit = true;
        // One timer is reused per field. Stop and restart make a repeated hit extend the highlight
        // to a full 3.5 s from the latest flash.
        _hitTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        _hitTimer.Stop();
        // Removing the handler before adding it keeps it attached once, however many times the
        // field flashes.
        _hitTimer.Tick -= OnHitTick;
        _hitTimer.Tick += OnHitTick;
        _hitTimer.Start();
    }

    private void OnHitTick(object? sender, EventArgs e)
    {
        // Never null here, since the handler is attached only after the timer exists.
        _hitTimer!.Stop();
        IsHit = false;
    }

    public bool HasUpload => !string.IsNullOrWhiteSpace(UploadPath);
    public string? UploadFileName => string.IsNullOrWhiteSpace(UploadPath) ? null : Path.GetFileName(UploadPath);

    [ObservableProperty] private Control _renderedMarkdown;
    [ObservableProperty] private Bitmap _staticImage;
    [ObservableProperty] private string _value;
    [ObservableProperty] private bool _checked;

    private readonly Action<FormFieldViewModel>? _onChanged;
    private readonly Func<FormFieldViewModel, Task>? _onPick;
    private readonly Action<string>? _onOpenUrl;
    private readonly Action<FormFieldViewModel>? _onAddRow;
    private readonly DispatcherTimer? _debounce;
    private bool _suppress;

    partial void OnValueChanged(string? value)
    {
        // Changes made while _suppress is set are ignored, so they never start a save.
        if (_suppress)
        {
            return;
        }
        // Stop then Start resets the countdown; fields without a debounce timer do nothing here.
        _debounce?.Stop();
        _debounce?.Start();
    }

    partial void OnCheckedChanged(bool value)
    {
        if (_suppress)
        {
            return;
        }
        // A checkbox saves straight away with no debounce, because one click is one complete
        // change.
        _onChanged?.Invoke(this);
    }

    [RelayCommand]
    private async Task Pick()
    {
        if (_onPick is not null)
        {
            await _onPick(this);
        }
    }

    [RelayCommand]
    private void ClearUpload()
    {
        // Goes through SetUpload so clearing saves exactly once, just like a new upload.
        SetUpload(null, null);
    }

    [RelayCommand]
    private void OpenLink()
    {
        // A blank URL is never passed on, so the open callback only ever receives real text.
        if (!string.IsNullOrWhiteSpace(Url))
        {
            _onOpenUrl?.Invoke(Url);
        }
    }

    [RelayCommand]
    private void AddRow() => _onAddRow?.Invoke(this);
}
