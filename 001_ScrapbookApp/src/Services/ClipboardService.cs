namespace Scrapbook.App.Services;

/// <summary>What kind of payload a clipboard read produced — or the app should write — for one paste/copy.</summary>
public enum ClipboardContentKind
{
    /// <summary>
    /// Plain text payload, carried in Text.
    /// </summary>
    Text,
    /// <summary>
    /// Image payload, carried as PNG bytes in ImageBytes.
    /// </summary>
    Image
}

/// <summary>
/// One clipboard paste/copy's worth of payload: plain <see cref="Text"/>, or an image carried as
/// PNG <see cref="ImageBytes"/>.
/// </summary>
public sealed record ClipboardContent(ClipboardContentKind Kind, string? Text, byte[]? ImageBytes);
