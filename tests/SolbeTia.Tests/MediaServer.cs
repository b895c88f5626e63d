/*
 * Runs a minimal HTTP server on a free loopback port, so yt-dlp can fetch a page, a feed and clips
 * without network access. The constructor writes all content into a temporary folder first, then
 * starts HttpListener and a background accept loop. Each request is answered on its own task by
 * mapping the URL path to a file in that folder. Dispose closes the listener, which makes the
 * pending accept throw and so ends the loop.
 */
using System.Net;
using System.Net.Sockets;

namespace SolbeTia.Tests;

/// <summary>
/// Serves the files of a folder from 127.0.0.1: a clip and a thumbnail made by ffmpeg, an HTML
/// page showing the clip, and an RSS feed of two clips that yt-dlp reads as a playlist.
/// </summary>
public sealed class MediaServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder = TestSetup.TempFolder();

    public string Url { get; }
    public string PageUrl => Url + "page.html";
    public string PlaylistUrl => Url + "playlist.rss";

    public MediaServer()
    {
        // Port 0 lets the OS choose a free port; the probe only reads that port and is stopped so
        // HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();

        string clip = Path.Combine(_folder, "clip.mp4");
        TestSetup.Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=160x90:rate=10", "-f", "lavfi",
            "-i", "sine=frequency=440", "-t", "2", "-c:v", "mpeg4", "-c:a", "aac", "-shortest", clip);
        // The second feed entry is a byte copy of the first under another name, which gives the
        // playlist two distinct URLs.
        File.Copy(clip, Path.Combine(_folder, "clip2.mp4"));
        TestSetup.Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "color=red:s=320x180", "-frames:v", "1",
            Path.Combine(_folder, "thumb.webp"));
        File.WriteAllText(Path.Combine(_folder, "page.html"),
            "<html><head><title>Test Song</title></head><body><video src=\"clip.mp4\" poster=\"thumb.webp\"></video></body></html>");
        File.WriteAllText(Path.Combine(_folder, "playlist.rss"),
            $"<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Feed</title><link>{Url}</link><description>Clips</description>"
            + $"<item><title>One</title><enclosure url=\"{Url}clip.mp4\" type=\"video/mp4\" length=\"1\"/><guid>1</guid></item>"
            + $"<item><title>Two</title><enclosure url=\"{Url}clip2.mp4\" type=\"video/mp4\" length=\"1\"/><guid>2</guid></item>"
            + "</channel></rss>");

        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose has closed the listener, and returning here ends
            // the accept loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Each request is handed off, so a slow transfer does not hold up the next accept.
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        // The leading slash is trimmed because Path.Combine drops the folder when its second path
        // is rooted: "/page.html" must become folder/page.html.
        string path = Path.Combine(_folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
        if (!File.Exists(path))
        {
            response.StatusCode = 404;
            return;
        }
        // Any extension not listed here, .mp4 included, is served as video/mp4.
        response.ContentType = Path.GetExtension(path) switch
        {
            ".html" => "text/html",
            ".rss" => "application/rss+xml",
            ".webp" => "image/webp",
            _ => "video/mp4"
        };
        byte[] data = File.ReadAllBytes(path);
        response.ContentLength64 = data.Length;
        // A HEAD request gets the headers and the length but no body.
        if (context.Request.HttpMethod != "HEAD")
            response.OutputStream.Write(data);
    }

    public void Dispose() => _listener.Close();
}
