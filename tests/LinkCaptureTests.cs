/*
 * Checks LinkCapture's extraction of metadata and reader HTML from a fixed page, and its fetch
 * over HTTP. Serve is a minimal local HTTP server that other test classes also use.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Scrapbook.App.Services;
using Xunit;

namespace Scrapbook.Tests;

public class LinkCaptureTests
{
    private const string Page = """
        <html><head><title>Tab title</title><meta property="og:title" content="Story">
        <meta name="author" content="Ann Lee"></head>
        <body><nav>Menu</nav><article><h1>Story</h1><p onclick="x()">Body <a href="/more">more</a></p>
        <script>alert(1)</script></article></body></html>
        """;

    [Fact]
    public void Extract_reads_metadata_and_reader_html()
    {
        var c = LinkCapture.Extract(Page, "https://news.example.org/a/1");
        Assert.Equal(("Story", "news.example.org", "Ann Lee"), (c.Title, c.SiteName, c.Author));
        // The reader HTML drops nav, script and onclick, and resolves "/more" against the page
        // URL. The title comes from og:title, not from the title tag. With no site-name tag, the
        // site name falls back to the URL's host.
        Assert.Equal("<h1>Story</h1><p>Body <a href=\"https://news.example.org/more\">more</a></p>", c.ReaderHtml.Trim());
    }

    [Fact]
    public async Task FetchAsync_returns_the_page()
    {
        var url = Serve(Page);
        Assert.Equal(Page, await LinkCapture.FetchAsync(url));
    }

    internal static string Serve(params string[] pages) => Serve(Task.CompletedTask, pages);

    /// <summary>Serves <paramref name="pages"/> on 127.0.0.1, one per request once <paramref name="reply"/> is done; returns the page's URL.</summary>
    internal static string Serve(Task reply, params string[] pages)
    {
        // Port 0 lets the system pick a free port, which becomes part of the returned URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            foreach (var page in pages)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                // The request is read once, up to 4096 bytes, and is not parsed.
                await stream.ReadAsync(new byte[4096]);
                await reply;
                var body = Encoding.UTF8.GetBytes(page);
                // Content-Length counts UTF-8 bytes, and the connection closes after each page, so
                // every page needs a new request.
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            }
            // After the last page the listener stops, and further requests fail to connect.
            listener.Stop();
        });
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/rainier";
    }
}
