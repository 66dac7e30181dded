/*
 * Supplies the parts that make up a printable HTML page. Markdown converts text with pipe tables
 * and auto-links, and Escape HTML-encodes plain text. FileUri and DataUri give image sources: a
 * file URI only for an existing file, or a bitmap re-encoded as base64 inline data. Document wraps
 * a body in a full page whose style element holds the built-in stylesheet first and the optional
 * per-type CSS after it, so an override beats a built-in rule of equal specificity.
 */
using System;
using System.IO;
using System.Net;
using Avalonia.Media.Imaging;
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.Tables;

namespace Scrapbook.App.Services
{
    /// <summary>
    /// Building blocks for the print HTML: markdown conversion, escaping, file and data URIs,
    /// and the shared page wrapper with its built-in stylesheet.
    /// </summary>
    public static class PrintHtml
    {
        /// <summary>
        /// Built once and shared by every conversion; AutoLinks turns bare web addresses into
        /// anchors in the output.
        /// </summary>
        private static readonly MarkdownPipeline MarkdownPipeline =
            new MarkdownPipelineBuilder().UsePipeTables().UseAutoLinks().Build();

        /// <summary>Markdown → HTML, with pipe tables and auto-links.</summary>
        public static string Markdown(string? markdown) =>
            string.IsNullOrWhiteSpace(markdown) ? string.Empty : Markdig.Markdown.ToHtml(markdown, MarkdownPipeline);

        /// <summary>Escape text for an HTML element body.</summary>
        public static string Escape(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);

        /// <summary>A local file as a file:// URI; null if it does not exist.</summary>
        public static string? FileUri(string absolutePath) =>
            string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath) ? null : new Uri(absolutePath).AbsoluteUri;

        /// <summary>A bitmap inlined as a PNG data URI, so the .html stays self-contained.</summary>
        public static string? DataUri(Bitmap? bitmap)
        {
            // A null bitmap yields null, so callers can leave the image out.
            if (bitmap == null)
                return null;
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            // The whole saved stream is base64-encoded into the URI, so the size of the HTML grows
            // with the image.
            return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
        }

        /// <summary>
        /// The shared page wrapper. <paramref name="overrideCss"/> is the saved per-type CSS,
        /// appended after the built-in stylesheet.
        /// </summary>
        public static string Document(string title, string bodyHtml, string? overrideCss = null)
        {
            // Blank overrides add nothing. Otherwise a CSS comment marks where the saved per-type
            // rules begin.
            var overrideSection = string.IsNullOrWhiteSpace(overrideCss)
                ? string.Empty
                : "\n/* per-item-type overrides (from database settings) */\n" + overrideCss;
            // The $$ raw string makes single braces literal CSS/HTML and {{…}} the holes. The
            // title is escaped, but bodyHtml is inserted as given, so it must already be HTML.
            return $$"""
            <!DOCTYPE html>
            <html lang="en">
            <head>
            <meta charset="utf-8">
            <title>{{Escape(title)}}</title>
            <style>{{Css}}{{overrideSection}}</style>
            </head>
            <body>
            {{bodyHtml}}
            </body>
            </html>
            """;
        }

        /// <summary>
        /// The class names here (doc, gallery, canvas, card, field-*, repeat-row) are what a body
        /// must use to pick up these rules. transform-origin top left keeps a scaled canvas
        /// anchored at the page corner.
        /// </summary>
        private const string Css = """
        @page { margin: 14mm; }
        * { box-sizing: border-box; }
        html, body { margin: 0; padding: 0; }
        body { font-family: 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; font-size: 12pt;
               line-height: 1.5; color: #111; }
        .doc { max-width: 800px; margin: 0 auto; }
        h1 { font-size: 22pt; } h2 { font-size: 18pt; } h3 { font-size: 15pt; }
        h1, h2, h3, h4 { line-height: 1.25; margin: 0.6em 0 0.3em; }
        p { margin: 0 0 0.6em; }
        img { max-width: 100%; height: auto; }
        a { color: #2563EB; }
        blockquote { border-left: 3px solid #ccc; margin: 0 0 0.6em; padding-left: 12px; color: #555; }
        pre { background: #f4f4f4; padding: 8px; overflow: auto; }
        code, pre { font-family: Consolas, 'Cascadia Code', monospace; font-size: 11pt; }
        table { border-collapse: collapse; margin: 0 0 0.6em; }
        th, td { border: 1px solid #999; padding: 4px 8px; text-align: left; }

        /* Images item: each image on its own block, scaled down to fit (never enlarged). */
        .gallery { text-align: center; }
        .gallery figure { margin: 0 0 10mm; page-break-inside: avoid; }
        .gallery img { max-width: 100%; max-height: 230mm; }

        /* Canvas types (Scrapbook Page, Form): faithful absolute layout, scaled to fit the page. */
        .canvas { position: relative; transform-origin: top left; }
        .card { position: absolute; overflow: hidden; border: 1px solid #00000055;
                border-radius: 4px; box-shadow: 1px 1px 4px #00000022; background: #fff; }
        .card > .hdr { background: #00000014; font-weight: bold; padding: 2px 6px; font-size: 11pt; }
        .card > .body { padding: 6px; }
        .card .body > :first-child { margin-top: 0; }
        .field-label { font-weight: 600; font-size: 10.5pt; margin-bottom: 2px; }
        .field-value { white-space: pre-wrap; border-bottom: 1px solid #ccc; min-height: 1.2em; }
        .field-box { border: 1px solid #bbb; border-radius: 3px; padding: 4px 6px; white-space: pre-wrap; }
        .repeat-row { border-top: 1px dashed #bbb; padding: 3px 0; }
        """;
    }
}
