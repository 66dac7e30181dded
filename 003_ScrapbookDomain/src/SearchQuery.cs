using System.Globalization;
using System.Text;

namespace Scrapbook.Domain;

/// <summary>
/// A single free-text search term — a word, a quoted phrase, or a column-scoped clause like
/// title:"Mount Rainier" — ready to translate into an FTS5 query.
/// </summary>
public sealed record FreeTextTerm(string Text, string? Column, bool Phrase, bool OrWithPrevious);

/// <summary>
/// The result of parsing one Spotlight-style search string.
///
/// Recognised field qualifiers (each case-insensitive):
///   title:, notes:/note:, text:/body:/content:, field:/card:/annotation:/highlight: — column-scoped terms
///   tag:    — one of the user's existing tag names (e.g. tag:Politics)
///   type:/kind:
///   status:/is: — unread | read | useful | archived
///   author:/by:, site:/source:
///   in:/notebook: — the notebook to search in
///   after:/since:/from:, before:/until:, on: — YYYY, YYYY-MM, or YYYY-MM-DD
/// </summary>
public sealed class SearchQuery
{
    public IReadOnlyList<FreeTextTerm> PositiveTerms { get; }
    public IReadOnlyList<FreeTextTerm> NegativeTerms { get; }
    public IReadOnlyList<string> RequiredTags { get; }
    public IReadOnlyList<string> ExcludedTags { get; }
    public IReadOnlyList<ItemType> Types { get; }
    public IReadOnlyList<ItemType> ExcludedTypes { get; }
    public IReadOnlyList<ItemStatus> Statuses { get; }
    public IReadOnlyList<ItemStatus> ExcludedStatuses { get; }
    public string? Author { get; }
    public string? Site { get; }

    /// <summary>From in:/notebook: — the notebook to search in, or null.</summary>
    public string? Notebook { get; }

    /// <summary>Inclusive lower bound on CapturedUtc, or null.</summary>
    public DateTime? After { get; }

    /// <summary>Exclusive upper bound on CapturedUtc, or null.</summary>
    public DateTime? Before { get; }

    /// <summary>
    /// A search is empty when every criterion is empty — including the exclusions, so that a query
    /// made only of negations ("-tag:x") still counts as a real search rather than "everything".
    /// </summary>
    public bool IsEmpty =>
        PositiveTerms.Count == 0 && NegativeTerms.Count == 0 &&
        RequiredTags.Count == 0 && ExcludedTags.Count == 0 &&
        Types.Count == 0 && ExcludedTypes.Count == 0 &&
        Statuses.Count == 0 && ExcludedStatuses.Count == 0 &&
        Author is null && Site is null && Notebook is null &&
        After is null && Before is null;

    /// <summary>
    /// Takes the lists as built by Parse; only Parse calls this, so no caller can hand in outside
    /// lists.
    /// </summary>
    private SearchQuery(List<FreeTextTerm> positive, List<FreeTextTerm> negative,
                        List<string> requiredTags, List<string> excludedTags,
                        List<ItemType> types, List<ItemType> excludedTypes,
                        List<ItemStatus> statuses, List<ItemStatus> excludedStatuses,
                        string? author, string? site, string? notebook,
                        DateTime? after, DateTime? before)
    {
        PositiveTerms = positive;
        NegativeTerms = negative;
        RequiredTags = requiredTags;
        ExcludedTags = excludedTags;
        Types = types;
        ExcludedTypes = excludedTypes;
        Statuses = statuses;
        ExcludedStatuses = excludedStatuses;
        Author = author;
        Site = site;
        Notebook = notebook;
        After = after;
        Before = before;
    }

    /// <summary>
    /// Parses user input like: field is:unread -tag:Politics after:2026-01 mnt rainier "photo notes".
    /// </summary>
    public static SearchQuery Parse(string? query)
    {
        var positive = new List<FreeTextTerm>();
        var negative = new List<FreeTextTerm>();
        var requiredTags = new List<string>();
        var excludedTags = new List<string>();
        var types = new List<ItemType>();
        var excludedTypes = new List<ItemType>();
        var statuses = new List<ItemStatus>();
        var excludedStatuses = new List<ItemStatus>();
        string? author = null;
        string? site = null;
        string? notebook = null;
        DateTime? after = null;
        DateTime? before = null;
        // Set by a bare OR and cleared after the next free-text term, so OR only joins the two
        // terms around it.
        var nextOr = false;

        foreach (var token in Tokenize(query ?? string.Empty))
        {
            // Only uppercase OR counts as the operator; "or" in any other case is an ordinary
            // word.
            if (token == "OR") { nextOr = true; continue; }

            var tok = token;
            var negate = false;
            // A lone "-" is kept as a plain term, because stripping it would leave nothing to
            // search.
            if (tok.Length > 1 && tok[0] == '-')
            {
                negate = true;
                tok = tok[1..];
            }

            var (field, value, wasQuoted) = SplitField(tok);
            // Drops empty values, such as "tag:" or a pair of empty quotes, so they add no
            // criterion.
            if (value.Length == 0) continue;

            switch (field)
            {
                case null:
                case "title":
                case "notes":
                case "field":
                case "note":
                case "text":
                case "body":
                case "card":
                case "content":
                case "annotation":
                case "highlight":
                    // OR never attaches to a negated term or to the first positive term, since
                    // there is nothing before it to join.
                    var term = new FreeTextTerm(value, ColumnFor(field), wasQuoted,
                        OrWithPrevious: !negate && nextOr && positive.Count > 0);
                    (negate ? negative : positive).Add(term);
                    nextOr = false;
                    break;
                case "tag":
                    (negate ? excludedTags : requiredTags).Add(value.Trim().ToLowerInvariant());
                    break;
                case "type":
                case "kind":
                    // An unknown type or status word is silently ignored rather than turned into a
                    // free-text term.
                    if (TryParseType(value, out var type))
                        (negate ? excludedTypes : types).Add(type);
                    break;
                case "status":
                case "is":
                    if (TryParseStatus(value, out var status))
                        (negate ? excludedStatuses : statuses).Add(status);
                    break;
                case "author":
                case "by":
                    // Single-valued: when the qualifier repeats, the last one wins; negation is
                    // ignored here.
                    author = value;
                    break;
                case "site":
                case "source":
                    site = value;
                    break;
                case "in":
                case "notebook":
                    notebook = value;
                    break;
                case "from":
                case "after":
                case "since":
                    // Only the start of the bound is kept, so after:2024 means from 1 January 2024
                    // onward.
                    if (TryParseDate(value, out var afterStart, out _)) after = afterStart;
                    break;
                case "until":
                case "before":
                    // The start of the given period is the exclusive limit, so before:2024-03
                    // excludes all of March 2024.
                    if (TryParseDate(value, out var beforeStart, out _)) before = beforeStart;
                    break;
                case "on":
                    // Sets both bounds to cover the whole period, replacing any earlier
                    // after:/before:; e.g. on:2024-03 gives 2024-03-01 to 2024-04-01.
                    if (TryParseDate(value, out var onStart, out var onEnd))
                    {
                        after = onStart;
                        before = onEnd;
                    }
                    break;
            }
        }

        return new SearchQuery(positive, negative, requiredTags, excludedTags, types, excludedTypes,
            statuses, excludedStatuses, author, site, notebook, after, before);
    }

    // MARK: - Tokenizing

    /// <summary>Splits on whitespace, but keeps quoted spans intact (including inside field qualifiers).</summary>
    private static List<string> Tokenize(string input)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        foreach (var ch in input)
        {
            if (ch == '"')
            {
                // Quote characters stay in the token so SplitField can tell a quoted phrase from a
                // bare word.
                inQuotes = !inQuotes;
                current.Append(ch);
            }
            else if (char.IsWhiteSpace(ch) && !inQuotes)
            {
                if (current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); }
            }
            else
            {
                current.Append(ch);
            }
        }

        // Flushes the last token; an unclosed quote keeps everything after it in one token.
        if (current.Length > 0) tokens.Add(current.ToString());
        return tokens;
    }

    /// <summary>
    /// Splits "field:value" only when the part before the colon is a known word, so URLs
    /// ("https://...") and times ("10:30") stay as ordinary terms.
    /// </summary>
    private static (string? Field, string Value, bool WasQuoted) SplitField(string raw)
    {
        string? field = null;
        var value = raw;

        var colon = raw.IndexOf(':');
        // A colon at index 0 never marks a field, so ":x" stays an ordinary term.
        if (colon > 0)
        {
            var candidate = raw[..colon];
            // A quote before the colon means the colon sits inside a phrase, as in "a:b", so no
            // field is split off.
            if (!candidate.Contains('"'))
            {
                var lower = candidate.ToLowerInvariant();
                if (IsKnownField(lower))
                {
                    field = lower;
                    value = raw[(colon + 1)..];
                }
            }
        }

        var quoted = false;
        // Only a value fully wrapped in quotes becomes a phrase; a stray quote anywhere else is
        // removed.
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            quoted = true;
            value = value[1..^1];
        }
        else if (value.Contains('"'))
        {
            value = value.Replace("\"", string.Empty);
        }

        return (field, value, quoted);
    }

    /// <summary>The words recognised as field qualifiers.</summary>
    private static readonly string[] FieldWords =
        ["title", "notes", "field", "after", "since", "until", "note", "text", "type", "body", "card",
         "kind", "site", "from", "content", "annotation", "highlight", "tag", "status", "author", "source",
         "before", "is", "in", "by", "on", "notebook"];

    private static bool IsKnownField(string f) =>
        Array.IndexOf(FieldWords, f) >= 0;

    /// <summary>
    /// Maps a qualifier to its FTS column; bare terms and unmapped fields get null, meaning all
    /// columns.
    /// </summary>
    private static string? ColumnFor(string? field) => field switch
    {
        "title" => "title",
        "notes" or "note" => "notes",
        "text" or "body" or "content" => "content_text",
        "field" or "card" or "annotation" or "highlight" => "aux_text",
        _ => null,
    };

    private static bool TryParseType(string value, out ItemType type)
    {
        // The out value must be set on every path; it only has meaning when true is returned.
        type = ItemType.Note;
        switch (value.Trim().ToLowerInvariant())
        {
            case "note": type = ItemType.Note; return true;
            case "link": type = ItemType.Link; return true;
            case "pdf": type = ItemType.Pdf; return true;
            case "article": type = ItemType.Article; return true;
            case "image" or "images": type = ItemType.Images; return true;
            case "attachment" or "attachments": type = ItemType.Attachments; return true;
            case "page" or "canvas" or "scrapbookpage": type = ItemType.ScrapbookPage; return true;
            case "form": type = ItemType.Form; return true;
            case "clip" or "clipping": type = ItemType.Clipping; return true;
            default: return false;
        }
    }

    private static bool TryParseStatus(string value, out ItemStatus status)
    {
        status = ItemStatus.Unread;
        switch (value.Trim().ToLowerInvariant())
        {
            case "unread": status = ItemStatus.Unread; return true;
            case "read": status = ItemStatus.Read; return true;
            case "useful": status = ItemStatus.Useful; return true;
            case "archive" or "archived": status = ItemStatus.Archived; return true;
            default: return false;
        }
    }

    /// <summary>
    /// Parses a bound: a bare year ("2024" is all of 2024), a year-month ("2024-03" is March), or a
    /// year-month-day. Gives the first instant it covers and the first instant after it.
    /// </summary>
    private static bool TryParseDate(string value, out DateTime start, out DateTime endExclusive)
    {
        var trimmed = value.Trim();
        var culture = CultureInfo.InvariantCulture;

        // Most specific format first; exact matching with the invariant culture keeps "2024" from
        // parsing as a date and stops local formats from applying.
        if (DateTime.TryParseExact(trimmed, "yyyy-MM-dd", culture, DateTimeStyles.None, out start))
        {
            // A day bound runs up to the next midnight, e.g. 2024-03-05 gives an end of
            // 2024-03-06.
            endExclusive = start.AddDays(1);
            return true;
        }
        if (DateTime.TryParseExact(trimmed, "yyyy-MM", culture, DateTimeStyles.None, out start))
        {
            endExclusive = start.AddMonths(1);
            return true;
        }
        if (DateTime.TryParseExact(trimmed, "yyyy", culture, DateTimeStyles.None, out start))
        {
            endExclusive = start.AddYears(1);
            return true;
        }

        start = default;
        endExclusive = default;
        return false;
    }
}
