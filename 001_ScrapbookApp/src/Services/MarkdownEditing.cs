using System;
using System.Text;

namespace Scrapbook.App.Services;

/// <summary>
/// Text edits behind the notes editor's format toolbar. Each takes the editor's text and selection
/// and returns the new text with the selection to show afterwards, so the view only copies them back.
/// </summary>
public static class MarkdownEditing
{
    /// <summary>The edited text and the selection to apply to it.</summary>
    public readonly record struct Result(string Text, int SelectionStart, int SelectionEnd);

    /// <summary>
    /// Surrounds the selection with <paramref name="prefix"/> and <paramref name="suffix"/>, e.g.
    /// "**" for bold. With nothing selected, <paramref name="placeholder"/> is inserted instead.
    /// The wrapped text (or placeholder) stays selected, so typing replaces it.
    /// </summary>
    public static Result Wrap(string? text, int selectionStart, int selectionEnd,
        string prefix, string suffix, string placeholder)
    {
        text ??= string.Empty;
        // The selection may run backwards and may be stale, so it is ordered and clamped first.
        var start = Math.Clamp(Math.Min(selectionStart, selectionEnd), 0, text.Length);
        var end = Math.Clamp(Math.Max(selectionStart, selectionEnd), 0, text.Length);
        var inner = start == end ? placeholder : text[start..end];

        var result = text[..start] + prefix + inner + suffix + text[end..];
        var innerStart = start + prefix.Length;
        return new Result(result, innerStart, innerStart + inner.Length);
    }

    /// <summary>
    /// Puts <paramref name="marker"/> (e.g. "- ", "> ", "# ") at the start of every line the
    /// selection touches; with <paramref name="ordered"/> the lines are numbered "1. ", "2. " … instead.
    /// The changed lines are selected afterwards.
    /// </summary>
    public static Result PrefixLines(string? text, int selectionStart, int selectionEnd,
        string marker, bool ordered)
    {
        text ??= string.Empty;
        var start = Math.Clamp(Math.Min(selectionStart, selectionEnd), 0, text.Length);
        var end = Math.Clamp(Math.Max(selectionStart, selectionEnd), 0, text.Length);
        // A selection ending just after a line break doesn't reach into the next line.
        if (end > start && text[end - 1] == '\n') end--;

        var lineStart = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
        var lineEnd = text.IndexOf('\n', end);
        if (lineEnd < 0) lineEnd = text.Length;

        var lines = text[lineStart..lineEnd].Split('\n');
        var block = new StringBuilder();
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0) block.Append('\n');
            block.Append(ordered ? $"{i + 1}. " : marker).Append(lines[i]);
        }

        var result = text[..lineStart] + block + text[lineEnd..];
        return new Result(result, lineStart, lineStart + block.Length);
    }
}
