namespace Scrapbook.Domain;

/// <summary>
/// Type decides how an item is shown; Form items keep their values as FormValue rows.
/// </summary>
public enum ItemType
{
    Note,
    Link,
    Pdf,
    Article,
    Images,
    Attachments,
    ScrapbookPage,
    Form,
    // An imprint-style clip captured from the page-capture overlay: an image card
    // (the cut-out of the selected region, composited over an optional "paper" fill)
    // plus an optional caption. The image lives in a per-item images/ subfolder
    // (Path points at it), the same mechanism ScrapbookPage uses; the caption is an
    // Item.Content element, like a Card's text.
    Clipping
}

/// <summary>
/// Reading progress of an item, running from Unread through Read and Useful to Archived.
/// </summary>
public enum ItemStatus
{
    Unread,
    Read,
    Useful,
    Archived
}
