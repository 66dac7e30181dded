using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Scrapbook.Pdf;

namespace Scrapbook.App.ViewModels;

public partial class PdfPageViewModel : ObservableObject
{
    public int PageIndex { get; }
    public double PixelWidth { get; }
    public double PixelHeight { get; }
    public IReadOnlyList<PdfWord> Words { get; }

    [ObservableProperty]
    private Bitmap? _bitmap;

    public ObservableCollection<PdfHighlightViewModel> Highlights { get; } = [];
    public ObservableCollection<PdfNoteViewModel> Notes { get; } = [];

    /// <summary>Every saved highlight's word-index range on this page, kept in sync
    /// with <see cref="Highlights"/> by <see cref="PdfViewerViewModel"/>.</summary>
    public List<PdfHighlightRange> Ranges { get; } = [];

    // Ephemeral, uncommitted visuals for an in-progress drag; cleared once committed.
    public ObservableCollection<PdfHighlightViewModel> Preview { get; } = [];
    public ObservableCollection<PdfDrawingViewModel> Drawings { get; } = [];
    public ObservableCollection<PdfDrawingViewModel> DrawingPreview { get; } = [];

    public PdfPageViewModel(int pageIndex, PdfPageText page, double dpi)
    {
        PageIndex = pageIndex;
        Words = page.Words;
        // PDF page sizes are in points at 72 per inch, so at 150 dpi a 612-point-wide page becomes
        // 612 * 150 / 72 = 1275 pixels wide.
        double scale = dpi / 72.0;
        PixelWidth = page.WidthPoints * scale;
        PixelHeight = page.HeightPoints * scale;
    }

    /// <summary>Groups consecutive words on the same text line into one bounding
    /// rectangle per line — a browser highlighter's highlight, not one box per
    /// word. A long sentence wrapping to a second line therefore gets a tight box
    /// around each line's words only, with no empty gap spanning the page margin
    /// between the lines.</summary>
    public IEnumerable<Rect> BuildLineRects(int start, int end)
    {
        if (Words.Count == 0) yield break;
        // Callers may pass the drag's anchor and current word in either order, so the range is
        // normalised first; out-of-range indices are clamped rather than rejected, so a stale
        // index still yields a box.
        int lo = Math.Min(start, end), hi = Math.Max(start, end);
        start = Math.Clamp(lo, 0, Words.Count - 1);
        end = Math.Clamp(hi, 0, Words.Count - 1);

        // Words are already in reading order; a new box starts whenever a word's
        // vertical midpoint is clearly past the previous one's (a real line break),
        // not merely within the same line.
        double x0 = 0, y0 = 0, x1 = 0, y1 = 0;
        // NaN until the first word opens a box; the open flag, not this value, guards the
        // comparison below.
        double lineMid = double.NaN;
        bool open = false;
        for (int i = start; i <= end; i++)
        {
            PdfWord w = Words[i];
            double wMid = w.NormY + w.NormHeight / 2.0;
            // A word joins the current box when its midpoint lies within 0.6 of its own height
            // from the line's first midpoint, e.g. height 0.02 allows a drift of 0.012 for
            // superscripts or uneven baselines.
            if (open && Math.Abs(wMid - lineMid) <= w.NormHeight * 0.6)
            {
                x0 = Math.Min(x0, w.NormX);
                y0 = Math.Min(y0, w.NormY);
                x1 = Math.Max(x1, w.NormX + w.NormWidth);
                y1 = Math.Max(y1, w.NormY + w.NormHeight);
                continue;
            }
            if (open) yield return ToPixels(x0, y0, x1, y1);
            x0 = w.NormX; y0 = w.NormY;
            x1 = w.NormX + w.NormWidth; y1 = w.NormY + w.NormHeight;
            // The reference midpoint stays at the line's first word rather than following each
            // word, so slow drift across many words cannot merge two lines.
            lineMid = wMid;
            open = true;
        }
        // Flushes the last open box; with at least one word in range there is always one to emit.
        if (open) yield return ToPixels(x0, y0, x1, y1);
    }

    /// <summary>
    /// Inputs are normalised 0..1 page fractions; width and height come from the corner difference,
    /// so x1 must not be less than x0.
    /// </summary>
    private Rect ToPixels(double nx0, double ny0, double nx1, double ny1)
        => new(nx0 * PixelWidth, ny0 * PixelHeight,
               (nx1 - nx0) * PixelWidth, (ny1 - ny0) * PixelHeight);

    /// <summary>Word index under the given page-local pixel coordinate, or the
    /// nearest word when none is hit exactly; null only when the page has no
    /// words — so a highlight drag can start/extend/end snapped to word
    /// boundaries.</summary>
    public int? WordIndexAt(double px, double py)
    {
        if (Words.Count == 0) return null;
        // Normalising the pointer lets it be compared with word boxes stored as page fractions,
        // independent of the render dpi.
        double nx = px / PixelWidth, ny = py / PixelHeight;
        // Exact hit first; otherwise the nearest word centre, so the tiny gaps a
        // drag path passes through still resolve to the words it was aimed at.
        int best = -1;
        double bestDist = double.MaxValue;
        for (int i = 0; i < Words.Count; i++)
        {
            PdfWord w = Words[i];
            // Returns the first word whose box contains the point, so with overlapping boxes the
            // earlier word in reading order wins.
            if (nx >= w.NormX && nx <= w.NormX + w.NormWidth && ny >= w.NormY && ny <= w.NormY + w.NormHeight)
                return i;
            double cx = w.NormX + w.NormWidth / 2.0, cy = w.NormY + w.NormHeight / 2.0;
            // Squared distance is enough for ranking and avoids a square root per word.
            double dist = (cx - nx) * (cx - nx) + (cy - ny) * (cy - ny);
            if (dist < bestDist) { bestDist = dist; best = i; }
        }
        // With at least one word the loop always sets best, so this yields null only if no
        // distance beat double.MaxValue.
        return best < 0 ? null : best;
    }
}
