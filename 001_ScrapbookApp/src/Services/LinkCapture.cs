using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace Scrapbook.App.Services;

/// <summary>
/// Captures a web page for a link item: fetches its HTML, and reads back the page's title, site
/// and author plus a reader view — the article's own content in plain, simple markup, without the
/// site's scripts, menus and chrome.
/// </summary>
public static class LinkCapture
{
    /// <summary>What <see cref="Extract"/> reads from a page; the metadata is null when the page doesn't say.</summary>
    public sealed record Capture(string ReaderHtml, string? Title, string? SiteName, string? Author);

    private static readonly HttpClient Http = CreateClient();

    // Content elements kept as they are; anything else is unwrapped to its children.
    private static readonly string[] KeptTags =
    {
        "p", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "li", "blockquote", "pre", "code",
        "a", "img", "strong", "b", "em", "i", "br", "figure", "figcaption",
    };

    // Layout containers become a plain div, so the text of two sibling boxes doesn't run together.
    private static readonly string[] BoxTags =
    {
        "div", "section", "article", "main", "table", "tr", "td", "th", "dl", "dt", "dd", "details", "summary",
    };

    private const string Chrome = "script, style, noscript, template, nav, header, footer, aside, form, iframe, svg";

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // Some sites refuse requests that carry no browser-like user agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; Scrapbook)");
        return client;
    }

    /// <summary>True for an absolute http or https URL (surrounding whitespace allowed).</summary>
    public static bool LooksLikeUrl(string? url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>Downloads the page and returns its HTML; an error status throws.</summary>
    public static Task<string> FetchAsync(string url) => Http.GetStringAsync(url.Trim());

    /// <summary>
    /// Reads a page: title from og:title or &lt;title&gt;, site from og:site_name or the URL's host,
    /// author from the author meta tags, and the reader HTML from the &lt;article&gt; (else
    /// &lt;main&gt;, else the body).
    /// </summary>
    public static Capture Extract(string html, string url)
    {
        var doc = new HtmlParser().ParseDocument(html);
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var baseUri);

        var title = Meta(doc, "meta[property='og:title']") ?? Clean(doc.Title);
        var site = Meta(doc, "meta[property='og:site_name']") ?? baseUri?.Host;
        var author = Meta(doc, "meta[name='author']") ?? Meta(doc, "meta[property='article:author']");

        var root = doc.QuerySelector("article") ?? doc.QuerySelector("main") ?? doc.Body;
        var reader = new StringBuilder();
        if (root is not null)
        {
            foreach (var chrome in root.QuerySelectorAll(Chrome).ToList()) chrome.Remove();
            foreach (var child in root.ChildNodes) WriteClean(child, reader, baseUri);
        }

        return new Capture(reader.ToString(), title, site, author);
    }

    private static string? Meta(IDocument doc, string selector) => Clean(doc.QuerySelector(selector)?.GetAttribute("content"));

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Writes a node as simple markup: kept tags with only their href/src/alt, text encoded.</summary>
    private static void WriteClean(INode node, StringBuilder sb, Uri? baseUri)
    {
        if (node is IText text)
        {
            sb.Append(WebUtility.HtmlEncode(text.Data));
            return;
        }
        if (node is not IElement el) return;

        var tag = el.LocalName;
        if (tag == "img")
        {
            var src = Resolve(el.GetAttribute("src"), baseUri, allowData: true);
            if (src is not null)
                sb.Append($"<img src=\"{WebUtility.HtmlEncode(src)}\" alt=\"{WebUtility.HtmlEncode(el.GetAttribute("alt") ?? string.Empty)}\">");
            return;
        }
        if (tag is "br")
        {
            sb.Append("<br>");
            return;
        }

        var name = KeptTags.Contains(tag) ? tag : BoxTags.Contains(tag) ? "div" : null;
        // A box with neither text nor a picture adds nothing to read.
        if (name is not null && string.IsNullOrWhiteSpace(el.TextContent) && el.QuerySelector("img") is null) return;

        if (name == "a")
        {
            var href = Resolve(el.GetAttribute("href"), baseUri, allowData: false);
            sb.Append(href is null ? "<a>" : $"<a href=\"{WebUtility.HtmlEncode(href)}\">");
        }
        else if (name is not null)
        {
            sb.Append('<').Append(name).Append('>');
        }

        foreach (var child in el.ChildNodes) WriteClean(child, sb, baseUri);
        if (name is not null) sb.Append("</").Append(name).Append('>');
    }

    /// <summary>
    /// Makes a link or image address absolute against the page's URL; only web (and, for images,
    /// inline data) addresses survive, so a captured page can't carry script links.
    /// </summary>
    private static string? Resolve(string? value, Uri? baseUri, bool allowData)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        if (allowData && value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return value;
        if (!(baseUri is null ? Uri.TryCreate(value, UriKind.Absolute, out var uri) : Uri.TryCreate(baseUri, value, out uri)))
            return null;
        return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || (!allowData && uri.Scheme == Uri.UriSchemeMailto)
            ? uri.AbsoluteUri
            : null;
    }
}
