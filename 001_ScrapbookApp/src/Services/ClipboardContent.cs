namespace Scrapbook.App.Services;

/// <summary>
/// One clipboard paste/copy's worth of payload: plain <see cref="Text"/>, or an image carried as
/// PNG <see cref="ImageBytes"/>.
/// </summary>
public sealed record ClipboardContent(ClipboardContentKind Kind, string? Text, byte[]? ImageBytes);
