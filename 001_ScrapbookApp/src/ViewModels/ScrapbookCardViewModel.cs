using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.Domain;
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace Scrapbook.App.ViewModels;

/// <summary>
/// A single card on the desktop scrapbook: its canvas geometry,
/// content, and just enough local state (edit mode, highlight) to
/// drive the card chrome. Every significant change is reported back
/// through <c>onChanged</c> so the workspace can persist it — the
/// view never talks to storage directly.
/// </summary>
public partial class ScrapbookCardViewModel : ObservableObject
{
    /// <summary>
    /// How long to wait after a keystroke before autosaving. Short
    /// enough that an abrupt close loses almost nothing, long enough
    /// that each character isn't its own write.
    /// </summary>
    private static readonly TimeSpan SaveDebounce = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// How long the deep-link highlight stays up. Long enough to be
    /// noticed when a click lands somewhere unexpected, short enough
    /// that it isn't still glowing minutes later — the card
    /// returns to its plain border and stays exactly where it was.
    /// </summary>
    private static readonly TimeSpan HitDuration = TimeSpan.FromSeconds(3.5);

    private DispatcherTimer? _hitTimer;
    private readonly Action<ScrapbookCardViewModel> _onChanged;
    private readonly Action<ScrapbookCardViewModel> _onDelete;
    private readonly Action<string> _onOpenUrl;
    private readonly DispatcherTimer _debounce;

    /// <summary>Stable identity for persistence and reconciliation.</summary>
    public int CardId { get; }
    public CardKind Kind { get; }

    public bool IsText => Kind == CardKind.Text;
    public bool IsImage => Kind == CardKind.Image;
    public bool IsLink => Kind == CardKind.Link;

    /// <summary>
    /// A blank or missing colour falls back to a white background.
    /// </summary>
    public IBrush CardBackgroundBrush => !string.IsNullOrWhiteSpace(Color)
        ? new SolidColorBrush(Avalonia.Media.Color.Parse(Color!)) : Brushes.White;

    /// <summary>
    /// The colour swatches offered when editing this card.
    /// </summary>
    public ObservableCollection<ColourChoiceViewModel> ColourOptions { get; } = new();

    public string? FilePath { get; }

    /// <summary>Decoded bitmap for image cards; null for other kinds.</summary>
    public Bitmap? Image { get; }

    /// <summary>
    /// Geometry changes do not touch the debounce; they are saved only through CommitGeometry or a
    /// later save.
    /// </summary>
    [ObservableProperty] private double _x;
    [ObservableProperty] private double _y;
    [ObservableProperty] private double _width;
    [ObservableProperty] private double _height;
    [ObservableProperty] private int _zIndex;
    [ObservableProperty] private string? _title;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CardBackgroundBrush))] private string? _color;
    [ObservableProperty] private string? _text;
    [ObservableProperty] private string? _url;
    [ObservableProperty] private Control? _renderedMarkdown;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isHit;

    public ScrapbookCardViewModel(
        ScrapbookCard card,
        string? imageAbsolutePath,
        Action<ScrapbookCardViewModel> onChanged,
        Action<ScrapbookCardViewModel> onDelete,
        Action<string> onOpenUrl)
    {
        CardId = card.Id;
        Kind = card.Kind;
        // Backing fields are assigned directly so the generated change handlers do not run and no
        // save is scheduled during construction.
        _x = card.X; _y = card.Y; _width = card.Width; _height = card.Height; _zIndex = card.ZOrder;
        _title = card.Title;
        _color = card.Color;
        // Null text becomes empty for editing; ToCard turns blank text back into null, so a card
        // without text keeps storing null.
        _text = card.Text ?? string.Empty;
        _url = card.Url;
        FilePath = card.FilePath;

        _onChanged = onChanged;
        _onDelete = onDelete;
        _onOpenUrl = onOpenUrl;

        // Only image cards with a non-blank path try to load a bitmap; all other cards keep Image
        // null.
        if (Kind == CardKind.Image && !string.IsNullOrWhiteSpace(imageAbsolutePath))
        {
            // An unreadable or undecodable file leaves Image null, so the card still loads without
            // its picture.
            try
            {
                using var stream = File.OpenRead(imageAbsolutePath);
                // Decoding to a width of 1000 limits the memory a large picture takes; the height
                // scales to keep the aspect ratio.
                Image = Bitmap.DecodeToWidth(stream, 1000, BitmapInterpolationMode.HighQuality);
            }
            catch { Image = null; }
        }

        // One timer, restarted on every change — a burst of keystrokes
        // or a window resize collapses into a single save once things
        // go quiet, instead of hammering SQLite on every pixel.
        _debounce = new DispatcherTimer { Interval = SaveDebounce };
        _debounce.Tick += (_, _) =>
        {
            // DispatcherTimer repeats until stopped; stopping here makes each quiet spell produce
            // exactly one save.
            _debounce.Stop();
            _onChanged(this);
        };
    }

    /// <summary>
    /// Briefly highlights this card (see <see cref="IsHit"/>) and makes
    /// sure the highlight clears itself again after <see cref="HitDuration"/>.
    /// </summary>
    public void FlashHit()
    {
        IsHit = true;
        _hitTimer ??= new DispatcherTimer { Interval = HitDuration };
        // Stopping before starting restarts the countdown, so a second flash during a highlight
        // keeps it up for a full HitDuration from the latest call.
        _hitTimer.Stop();
        // Removing before adding keeps exactly one handler attached, even though FlashHit may run
        // many times on the same reused timer.
        _hitTimer.Tick -= OnHitTick;
        _hitTimer.Tick += OnHitTick;
        _hitTimer.Start();
    }

    private void OnHitTick(object? sender, EventArgs e)
    {
        // Safe to dereference, since this handler is only attached after FlashHit has created the
        // timer.
        _hitTimer!.Stop();
        IsHit = false;
    }

    [RelayCommand]
    private void ToggleEdit() => IsEditing = !IsEditing;

    [RelayCommand]
    private void OpenLink()
    {
        // A blank URL is ignored rather than handed to the opener.
        if (!string.IsNullOrWhiteSpace(Url)) _onOpenUrl(Url!);
    }

    [RelayCommand]
    private void Delete() => _onDelete(this);

    partial void OnTitleChanged(string? value)
    {
        // Stop then Start restarts the interval, so the save fires 600 ms after the last title
        // edit rather than the first.
        _debounce.Stop();
        _debounce.Start();
    }

    partial void OnTextChanged(string? value)
    {
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Leaving edit mode is a deliberate end to an edit, so like a
    /// completed resize/move it persists immediately rather than
    /// waiting out the usual save debounce.
    /// </summary>
    partial void OnIsEditingChanged(bool value)
    {
        if (!value)
        {
            // Cancelling any pending tick avoids a second, redundant save right after this
            // immediate one.
            _debounce.Stop();
            _onChanged(this);
        }
    }

    /// <summary>Swatch chosen from the palette — applied and saved immediately.</summary>
    public void ApplyColour(string hex)
    {
        Color = hex;
        // Any pending text save is dropped because the immediate save below writes the whole card
        // anyway.
        _debounce.Stop();
        _onChanged(this);
    }

    /// <summary>
    /// Called when a move or resize gesture completes — a single user
    /// action now rather than a stream of pointer events, so unlike a
    /// keystroke it's worth persisting immediately instead of waiting
    /// out the usual debounce.
    /// </summary>
    public void CommitGeometry()
    {
        _debounce.Stop();
        _onChanged(this);
    }

    public ScrapbookCard ToCard(int itemId) => new()
    {
        Id = CardId,
        ItemId = itemId,
        Kind = Kind,
        X = X, Y = Y, Width = Width, Height = Height, ZOrder = ZIndex,
        Color = Color,
        Title = string.IsNullOrWhiteSpace(Title) ? null : Title,
        Text = string.IsNullOrWhiteSpace(Text) ? null : Text,
        Url = Url,
        FilePath = FilePath,
    };
}
