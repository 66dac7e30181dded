using System;
using System.Text;

namespace Scrapbook.App.Services;

/// <summary>
/// The text edits behind the notes format toolbar: each takes the text and the selection and
/// gives back the new text with the selection to show afterwards.
/// </summary>
public static class MarkdownEditing
{
    /// <summary>The edited text and the selection to set on the box.</summary>
    public readonly record struct Edit(string Text, int SelectionStart, int SelectionEnd);

    /// <summary>
    /// Puts <paramref name="prefix"/> and <paramref name="suffix"/> around the selection, which
    /// stays selected inside them. With nothing selected, <paramref name="placeholder"/> is
    /// inserted at the caret and selected, so typing replaces it.
    /// </summary>
    public static Edit Wrap(string? text, int selectionStart, int selectionEnd,
        string prefix, string suffix, string placeholder)
    {
        text ??= string.Empty;
        // The selection may run backwards or be stale, so its ends are ordered and clamped.
        var start = Math.Clamp(Math.Min(selectionStart, selectionEnd), 0, text.Length);
        var end = Math.Clamp(Math.Max(selectionStart, selectionEnd), 0, text.Length);
        var inner = start == end ? placeholder : text[start..end];

        var result = text[..start] + prefix + inner + suffix + text[end..];
        var innerStart = start + prefix.Length;
        return new Edit(result, innerStart, innerStart + inner.Length);
    }

    /// <summary>
    /// Starts every line the selection touches with <paramref name="marker"/>, or with "1. ",
    /// "2. " … when <paramref name="ordered"/>. The changed lines are selected afterwards.
    /// </summary>
    public static Edit PrefixLines(string? text, int selectionStart, int selectionEnd,
        string marker, bool ordered = false)
    {
        text ??= string.Empty;
        var start = Math.Clamp(Math.Min(selectionStart, selectionEnd), 0, text.Length);
        var end = Math.Clamp(Math.Max(selectionStart, selectionEnd), 0, text.Length);

        // The block runs from the start of the first touched line to the end of the last one.
        var blockStart = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
        var lineEnd = text.IndexOf('\n', end);
        var blockEnd = lineEnd < 0 ? text.Length : lineEnd;

        var lines = text[blockStart..blockEnd].Split('\n');
        var sb = new StringBuilder();
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0) sb.Append('\n');
            sb.Append(ordered ? $"{i + 1}. " : marker).Append(lines[i]);
        }

        var block = sb.ToString();
        return new Edit(text[..blockStart] + block + text[blockEnd..], blockStart, blockStart + block.Length);
    }
}
