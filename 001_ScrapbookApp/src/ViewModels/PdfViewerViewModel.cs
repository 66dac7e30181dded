/*
 * Loads a PDF's text and stored annotations into one page view model per page, then renders page
 * bitmaps one after another. Highlights, notes and drawings created from the view are first saved
 * through the repository to get their id, then added as visuals to their page, and each visual's
 * delete callback routes back to DeleteAnnotation by that id. Positions are stored normalized to
 * the page size and turned into pixels with the page's PixelWidth and PixelHeight. The
 * page-targeted methods return without effect for an index outside Pages, so they do nothing until
 * LoadAsync has added the pages.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.App.Services;
using Scrapbook.Domain;
using Scrapbook.Pdf;

namespace Scrapbook.App.ViewModels;

public partial class PdfViewerViewModel : ObservableObject
{
    public int ItemId { get; }
    public string Title { get; }
    public ObservableCollection<PdfPageViewModel> Pages { get; } = [];

    [ObservableProperty]
    private string _fullText = string.Empty;

    [ObservableProperty]
    private PdfTool _tool = PdfTool.Highlight;

    public bool IsHighlightTool => Tool == PdfTool.Highlight;
    public bool IsNoteTool => Tool == PdfTool.Note;
    public bool IsDrawTool => Tool == PdfTool.Draw;

    public IReadOnlyList<string> Palette { get; } =
        ["#FFEE58", "#9CCC65", "#42A5F5", "#EC407A", "#FFA726"];

    /// <summary>Palette with selection state, so touch-sized swatch tiles show which
    /// colour new highlights, notes and drawings will use.</summary>
    public ObservableCollection<PaletteSwatchViewModel> Swatches { get; } = [];

    /// <summary>
    /// Starts equal to Palette's first entry, so one swatch is selected from construction.
    /// </summary>
    [ObservableProperty]
    private string _currentColor = "#FFEE58";

    [ObservableProperty]
    private string _status = "Loading…";

    private readonly IScrapbookRepository _repo;
    private readonly PdfService _pdf;
    private readonly string _absolutePath;
    /// <summary>
    /// Pages are sized at Dpi/72 pixels per PDF point; a 612-point-wide page becomes 612 × 150 / 72
    /// = 1275 pixels wide.
    /// </summary>
    private const double Dpi = 150;

    public PdfViewerViewModel(IScrapbookRepository repo, PdfService pdf, int itemId, string title, string absolutePath)
    {
        _repo = repo;
        _pdf = pdf;
        ItemId = itemId;
        Title = title;
        _absolutePath = absolutePath;
        foreach (string c in Palette)
        {
            // Each swatch calls SetColor when picked; the initial selection uses an exact string
            // match, while later changes in OnCurrentColorChanged ignore case.
            Swatches.Add(new PaletteSwatchViewModel(c, SetColor) { IsSelected = c == CurrentColor });
        }
    }

    partial void OnCurrentColorChanged(string value)
    {
        foreach (PaletteSwatchViewModel swatch in Swatches)
            swatch.IsSelected = string.Equals(swatch.Color, value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Fires once the viewer has been dismissed by the user, so the owner
    /// can close it.</summary>
    public event Action? CloseRequested;

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    /// <param name="pre">Optional text already extracted elsewhere — lets the viewer
    /// skip reading the same file a second time; the per-page bitmap rendering
    /// below still runs off-thread either way.</param>
    public async Task LoadAsync(PdfDocumentText? pre = null)
    {
        try
        {
            // A caller-supplied extraction is used as is; otherwise the file is read and its text
            // extracted on the thread pool.
            PdfDocumentText doc = pre ?? await Task.Run(() => _pdf.Extract(_absolutePath));
            FullText = doc.FullText;
            for (int i = 0; i < doc.Pages.Count; i++)
                Pages.Add(new PdfPageViewModel(i, doc.Pages[i], Dpi));

            // Annotations are attached only after every page exists, because Attach indexes into
            // Pages by the stored page index.
            foreach (PdfAnnotation ann in _repo.GetAnnotations(ItemId))
                Attach(ann);

            Status = $"{Pages.Count} page(s). Highlight words, drop a post-it, or draw freehand — pick a tool above.";
            // A failed page is caught inside RenderAllAsync, so a bad page updates Status but does
            // not stop the pages after it.
            await RenderAllAsync();
        }
        catch (Exception ex)
        {
            CrashLogger.Write("PdfViewer.LoadAsync", ex);
            Status = "Couldn't open this PDF: " + ex.Message;
        }
    }

    /// <summary>Renders one page at a time on the thread pool and assigns each
    /// page's bitmap as soon as its PNG bytes arrive, so pages appear
    /// incrementally instead of all at the very end.</summary>
    private async Task RenderAllAsync()
    {
        foreach (PdfPageViewModel page in Pages)
        {
            int index = page.PageIndex;
            try
            {
                // Pages are rendered one at a time in Pages order, each awaited before the next
                // starts.
                byte[] bytes = await Task.Run(() => _pdf.RenderPagePng(_absolutePath, index));
                page.Bitmap = _pdf.BitmapFromPng(bytes);
            }
            catch (Exception ex)
            {
                CrashLogger.Write($"PdfViewer.RenderPage[{index}]", ex);
                Status = $"Page {index + 1} failed to render: {ex.Message}";
            }
        }
    }

    private void Attach(PdfAnnotation a)
    {
        // An annotation whose page index falls outside this document is skipped, not removed from
        // the repository.
        if (a.PageIndex < 0 || a.PageIndex >= Pages.Count) return;
        PdfPageViewModel page = Pages[a.PageIndex];
        // A highlight lacking either word index matches none of these branches and is not shown.
        if (a.Kind == AnnotationKind.Highlight && a.StartWord is int s && a.EndWord is int e)
            AddHighlightVisuals(page, a.Id, s, e, a.Color);
        else if (a.Kind == AnnotationKind.Note)
            page.Notes.Add(NewNoteVm(a, page));
        else if (a.Kind == AnnotationKind.Drawing)
            page.Drawings.Add(new PdfDrawingViewModel(a.Id, ToPixels(page, a.Text), a.Color, () => DeleteAnnotation(a.Id)));
    }

    // --- Commands from the view -------------------------------------------

    [RelayCommand]
    private void SetColor(string hex) => CurrentColor = hex;

    [RelayCommand]
    private void SetTool(string tool)
    {
        // Enum.Parse throws for a name that is not a PdfTool member.
        Tool = Enum.Parse<PdfTool>(tool, ignoreCase: true);
        // The Is*Tool flags are computed from Tool, so their change notifications are raised here
        // after Tool is set.
        OnPropertyChanged(nameof(IsHighlightTool));
        OnPropertyChanged(nameof(IsNoteTool));
        OnPropertyChanged(nameof(IsDrawTool));
    }

    public void AddHighlight(int pageIndex, int startWord, int endWord)
    {
        if (pageIndex < 0 || pageIndex >= Pages.Count) return;
        // Stored ranges are always ascending; a drag from word 12 back to word 5 is saved as
        // 5..12.
        if (startWord > endWord) (startWord, endWord) = (endWord, startWord);
        PdfAnnotation a = new()
        {
            ItemId = ItemId, PageIndex = pageIndex, Kind = AnnotationKind.Highlight,
            Color = CurrentColor, StartWord = startWord, EndWord = endWord,
        };
        // The repository assigns the id before any visual exists, so the delete callback built in
        // AddHighlightVisuals captures the stored id.
        a.Id = _repo.AddAnnotation(a);
        AddHighlightVisuals(Pages[pageIndex], a.Id, startWord, endWord, CurrentColor);
        Status = "Highlight added.";
    }

    public void AddNoteAtPixel(int pageIndex, double px, double py)
    {
        if (pageIndex < 0 || pageIndex >= Pages.Count) return;
        PdfPageViewModel page = Pages[pageIndex];
        PdfAnnotation a = new()
        {
            ItemId = ItemId, PageIndex = pageIndex, Kind = AnnotationKind.Note,
            Color = CurrentColor, NormX = px / page.PixelWidth, NormY = py / page.PixelHeight, Text = string.Empty,
        };
        a.Id = _repo.AddAnnotation(a);
        page.Notes.Add(NewNoteVm(a, page));
        Status = "Note added — type into it, drag to move.";
    }

    public void UpdateHighlightPreview(int pageIndex, int startWord, int endWord)
    {
        if (pageIndex < 0 || pageIndex >= Pages.Count) return;
        PdfPageViewModel page = Pages[pageIndex];
        // The preview is rebuilt from scratch on each call, one rectangle per text line of the
        // current word range.
        page.Preview.Clear();
        foreach (Rect r in page.BuildLineRects(startWord, endWord))
            page.Preview.Add(new PdfHighlightViewModel(0, r.X, r.Y, r.Width, r.Height, CurrentColor, () => { }));
    }

    public void ClearHighlightPreview(int pageIndex)
    {
        if (pageIndex >= 0 && pageIndex < Pages.Count) Pages[pageIndex].Preview.Clear();
    }

    public void ShowDrawingPreview(int pageIndex, List<Point> pixelPoints)
    {
        if (pageIndex < 0 || pageIndex >= Pages.Count) return;
        PdfPageViewModel page = Pages[pageIndex];
        page.DrawingPreview.Clear();
        // The collection expression copies the points into a new list for the preview visual.
        page.DrawingPreview.Add(new PdfDrawingViewModel(0, [.. pixelPoints], CurrentColor, () => { }));
    }

    public void ClearDrawingPreview(int pageIndex)
    {
        if (pageIndex >= 0 && pageIndex < Pages.Count) Pages[pageIndex].DrawingPreview.Clear();
    }

    public void AddDrawing(int pageIndex, List<Point> pixelPoints)
    {
        // Fewer than two points cannot form a stroke, so nothing is saved.
        if (pageIndex < 0 || pageIndex >= Pages.Count || pixelPoints.Count < 2) return;
        PdfPageViewModel page = Pages[pageIndex];
        page.DrawingPreview.Clear();
        PdfAnnotation ann = new()
        {
            ItemId = ItemId, PageIndex = pageIndex, Kind = AnnotationKind.Drawing,
            Color = CurrentColor, Text = Serialize(page, pixelPoints),
        };
        ann.Id = _repo.AddAnnotation(ann);
        page.Drawings.Add(new PdfDrawingViewModel(ann.Id, [.. pixelPoints], CurrentColor, () => DeleteAnnotation(ann.Id)));
        Status = "Drawing added.";
    }

    // --- Annotation removal (delete) and inline edits ---------------------

    public void DeleteAnnotation(int annotationId)
    {
        // The repository row goes first; the id could belong to any page and any kind, so every
        // page's collections are scanned.
        _repo.DeleteAnnotation(annotationId);
        foreach (PdfPageViewModel page in Pages)
        {
            // Walking backwards keeps RemoveAt from shifting items that have not been checked yet.
            for (int i = page.Highlights.Count - 1; i >= 0; i--)
                if (page.Highlights[i].AnnotationId == annotationId) page.Highlights.RemoveAt(i);
            for (int i = page.Notes.Count - 1; i >= 0; i--)
                if (page.Notes[i].AnnotationId == annotationId) page.Notes.RemoveAt(i);
            for (int i = page.Drawings.Count - 1; i >= 0; i--)
                if (page.Drawings[i].AnnotationId == annotationId) page.Drawings.RemoveAt(i);
            // Ranges mirrors saved highlights the same way Highlights does, so a
            // deleted highlight's range has to be dropped here too.
            page.Ranges.RemoveAll(r => r.AnnotationId == annotationId);
        }
        Status = "Annotation deleted.";
    }

    /// <summary>Called from PdfNoteViewModel's OnChanged callback whenever its
    /// text or position changes. <paramref name="note"/> already carries enough
    /// (AnnotationId, PageIndex, current pixel X/Y) to rebuild the exact stored
    /// form without any index-based lookup — and therefore without any possible
    /// stale-index hazard: a note's AnnotationId is stable even as its page's
    /// ObservableCollection is reordered by deletions/additions, which a purely
    /// positional capture-plus-IndexOf approach here would not be.</summary>
    private void PersistNote(PdfNoteViewModel note)
    {
        // The whole record is rewritten with the note's current pixel position converted back to
        // page fractions, so the stored form matches what AddNoteAtPixel saves.
        PdfPageViewModel page = Pages[note.PageIndex];
        _repo.UpdateAnnotation(new PdfAnnotation
        {
            Id = note.AnnotationId,
            ItemId = ItemId,
            PageIndex = note.PageIndex,
            Kind = AnnotationKind.Note,
            Color = note.Color,
            NormX = note.PixelX / page.PixelWidth,
            NormY = note.PixelY / page.PixelHeight,
            Text = note.Text,
        });
    }

    /// <summary>
    /// Points are stored as "x,y" pairs joined by ';', as page fractions with up to five decimals
    /// in invariant culture so a comma decimal separator cannot clash; the point (637.5, 825) on a
    /// 1275 × 1650 page becomes "0.5,0.5".
    /// </summary>
    private static string Serialize(PdfPageViewModel page, List<Point> pixelPoints) =>
        string.Join(";", pixelPoints.Select(p => string.Format(CultureInfo.InvariantCulture,
            "{0:0.#####},{1:0.#####}", p.X / page.PixelWidth, p.Y / page.PixelHeight)));

    /// <summary>
    /// Reverses Serialize for the current page size; empty or blank text gives no points, and a
    /// pair without exactly two parseable numbers is skipped rather than failing the whole drawing.
    /// </summary>
    private static List<Point> ToPixels(PdfPageViewModel page, string serialized)
    {
        List<Point> pts = [];
        if (string.IsNullOrWhiteSpace(serialized)) return pts;
        foreach (string pair in serialized.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] xy = pair.Split(',');
            if (xy.Length == 2
                && double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double nx)
                && double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double ny))
                pts.Add(new Point(nx * page.PixelWidth, ny * page.PixelHeight));
        }
        return pts;
    }

    private void AddHighlightVisuals(PdfPageViewModel page, int annotationId, int start, int end, string color)
    {
        // Ranges keeps min/max order alongside the rectangles, so DeleteAnnotation can drop both
        // by the same id.
        page.Ranges.Add(new PdfHighlightRange(annotationId, Math.Min(start, end), Math.Max(start, end), color));
        foreach (Rect r in page.BuildLineRects(start, end))
            page.Highlights.Add(new PdfHighlightViewModel(annotationId, r.X, r.Y, r.Width, r.Height, color,
                () => DeleteAnnotation(annotationId)));
    }

    /// <summary>Builds a note view model that persists its edits through
    /// <see cref="PersistNote"/> and deletes itself by its AnnotationId.</summary>
    private PdfNoteViewModel NewNoteVm(PdfAnnotation a, PdfPageViewModel page)
        => new PdfNoteViewModel(a, page.PixelWidth, page.PixelHeight, PersistNote, () => DeleteAnnotation(a.Id));
}
