using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

/// <summary>
/// One drawn field on the form template designer's canvas. The geometry properties (X, Y, Width,
/// Height, ZIndex) are bound by the editor, edits persist back through an explicit commit callback
/// (autosave), and a static image field loads its artwork from the given absolute path. Config is held
/// as a small JSON blob; only a text field has one.
/// </summary>
public partial class FormTemplateElementViewModel : ObservableObject
{
    private readonly Action<FormTemplateElementViewModel> _onChanged;
    private readonly Action<FormTemplateElementViewModel> _onDelete;
    private readonly DispatcherTimer _debounce;

    /// <summary>
    /// Settable so the owner can assign the stored id after a new element is first saved.
    /// </summary>
    public int ElementId { get; set; }
    public int? ParentElementId { get; }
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
    public bool IsDataField => Kind is FieldKind.TextField or FieldKind.Checkbox or FieldKind.FileUpload or FieldKind.ImageUpload or FieldKind.RepeatableList;

    /// <summary>Human-readable label of this element's field kind, for the type badge overlay.</summary>
    public string KindLabel => Kind switch
    {
        FieldKind.StaticText => "Label",
        FieldKind.StaticImage => "Image",
        FieldKind.StaticLink => "Link",
        FieldKind.TextField => "Text field",
        FieldKind.Checkbox => "Checkbox",
        FieldKind.FileUpload => "File upload",
        FieldKind.ImageUpload => "Image upload",
        FieldKind.RepeatableList => "Repeatable list",
        _ => Kind.ToString()
    };

    /// <summary>
    /// Canvas card backdrop: the element's own <see cref="Color"/>, so each shape on the page can
    /// carry a distinct colour. White when unset.
    /// </summary>
    public IBrush CardBackgroundBrush
        => string.IsNullOrWhiteSpace(Color)
            ? Brushes.White
            : new SolidColorBrush(Avalonia.Media.Color.Parse(Color!));

    /// <summary>The colour choices offered for this element.</summary>
    public ObservableCollection<ColourChoiceViewModel> ColourOptions { get; } = new();

    /// <summary>
    /// Child fields nested inside this repeatable list element.
    /// </summary>
    public ObservableCollection<FormTemplateElementViewModel> ChildFields { get; } = new();
    public string? FilePath { get; set; }

    public FormTemplateElementViewModel(FormTemplateElement e, string? imageAbsolutePath,
        Action<FormTemplateElementViewModel> onChanged, Action<FormTemplateElementViewModel> onDelete)
    {
        ElementId = e.Id;
        ParentElementId = e.ParentElementId;
        Kind = e.Kind;
        FieldKey = e.FieldKey;
        _x = e.X;
        _y = e.Y;
        _width = e.Width;
        _height = e.Height;
        _zIndex = e.ZOrder;
        _title = e.Title;
        _color = e.Color;
        // Text is never null in the view model; a null stored value becomes empty and is turned
        // back into null by ToElement.
        _text = e.Text ?? string.Empty;
        _url = e.Url;
        FilePath = e.FilePath;
        _onChanged = onChanged;
        _onDelete = onDelete;
        // Must run before the debounce timer exists; see ReadConfig.
        ReadConfig(e.Config);

        // Only static image fields load artwork, and only when a path is given; any other kind
        // leaves Image null.
        if (Kind == FieldKind.StaticImage && !string.IsNullOrWhiteSpace(imageAbsolutePath))
        {
            try
            {
                using var s = File.OpenRead(imageAbsolutePath!);
                // Decoding to a fixed width of 1000 pixels bounds memory for large source images;
                // the height follows the aspect ratio.
                Image = Bitmap.DecodeToWidth(s, 1000);
            }
            catch { Image = null; }
        }

        // Debounce text and config edits so a stream of property changes collapses into one persisted
        // commit shortly after the user pauses, rather than a dirty write per keystroke. Colour changes
        // and geometry commits are applied immediately.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // The tick stops the timer first so one pause yields exactly one commit; without the stop,
        // a DispatcherTimer keeps firing every 600 ms and would save repeatedly.
        _debounce.Tick += (_, _) => { _debounce.Stop(); _onChanged(this); };
    }

    /// <summary>
    /// Writes the backing fields directly so loading config does not raise the change handlers; the
    /// debounce timer is created after this call, so a handler firing here would find it null.
    /// </summary>
    private void ReadConfig(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            using var doc = JsonDocument.Parse(json!);
            var root = doc.RootElement;
            // Only a real JSON boolean is accepted, so a string such as "true" leaves the default
            // false in place.
            if (root.TryGetProperty("multiline", out var ml) && (ml.ValueKind == JsonValueKind.True || ml.ValueKind == JsonValueKind.False))
                _multiline = ml.GetBoolean();
            if (root.TryGetProperty("placeholder", out var ph) && ph.ValueKind == JsonValueKind.String)
                _placeholder = ph.GetString();
        }
        catch { /* malformed config: fall back to defaults */ }
    }

    /// <summary>
    /// Only a text field produces config; every other kind returns null, which also drops any
    /// config it was loaded with.
    /// </summary>
    public string? BuildConfig()
    {
        return Kind switch
        {
            FieldKind.TextField => JsonSerializer.Serialize(new { multiline = Multiline, placeholder = Placeholder }),
            _ => null
        };
    }

    public FormTemplateElement ToElement(int templateId) => new()
    {
        Id = ElementId,
        TemplateId = templateId,
        ParentElementId = ParentElementId,
        Kind = Kind,
        FieldKey = FieldKey,
        X = X,
        Y = Y,
        Width = Width,
        Height = Height,
        ZOrder = ZIndex,
        Color = Color,
        Title = string.IsNullOrWhiteSpace(Title) ? null : Title,
        Text = string.IsNullOrWhiteSpace(Text) ? null : Text,
        Url = Url,
        FilePath = FilePath,
        Config = BuildConfig()
    };

    /// <summary>
    /// Restarting on every change pushes the save 600 ms past the latest edit, so typing "hello"
    /// commits once, after the last letter, not five times.
    /// </summary>
    private void Bounce() { _debounce.Stop(); _debounce.Start(); }

    public void ApplyColour(string hex)
    {
        Color = hex;
        // Stopping the pending debounce before the immediate commit prevents a second, redundant
        // save of the same state when the timer would have fired.
        _debounce.Stop();
        _onChanged(this);
    }

    /// <summary>
    /// Geometry changes do not debounce; the editor calls this once a drag or resize ends, giving a
    /// single immediate save.
    /// </summary>
    public void CommitGeometry()
    {
        _debounce.Stop();
        _onChanged(this);
    }

    partial void OnTitleChanged(string? value) => Bounce();
    partial void OnTextChanged(string? value) => Bounce();
    partial void OnUrlChanged(string? value) => Bounce();
    partial void OnMultilineChanged(bool value) => Bounce();
    partial void OnPlaceholderChanged(string? value) => Bounce();

    /// <summary>
    /// Entering edit mode saves nothing; only the true-to-false transition flushes, and it stops
    /// the timer so the flush is not followed by a duplicate tick.
    /// </summary>
    partial void OnIsEditingChanged(bool value)
    {
        // When leaving edit mode, commit any pending edits right away so they are not lost.
        if (!value) { _debounce.Stop(); _onChanged(this); }
    }

    [RelayCommand]
    private void ToggleEdit() => IsEditing = !IsEditing;

    [RelayCommand]
    private void Delete() => _onDelete(this);

    [ObservableProperty] private double _x;
    [ObservableProperty] private double _y;
    [ObservableProperty] private double _width;
    [ObservableProperty] private double _height;
    [ObservableProperty] private int _zIndex;
    [ObservableProperty] private string? _title;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CardBackgroundBrush))]
    private string? _color;
    [ObservableProperty] private string _text;
    [ObservableProperty] private string? _url;
    [ObservableProperty] private bool _multiline;
    [ObservableProperty] private string? _placeholder;
    [ObservableProperty] private Bitmap? _image;
    [ObservableProperty] private Control? _renderedMarkdown;
    // True while the element's card is in its inline editing mode.
    [ObservableProperty] private bool _isEditing;
}
