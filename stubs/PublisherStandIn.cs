// STAND-IN for the publisher's web server (notices, activation request and claim, update feed),
// which cannot be had. An HttpListener on 127.0.0.1 with a free port chosen at start: it serves
// one notice JSON at /ussd?category=NOTICE and answers every activation request (/activate) or
// claim (/claim) with a refusal; anything else is 404. It issues no code and holds no key.
// The program is pointed at it through the publisher setting (Setting.Name = Url).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PelvaVan.Stubs;

public sealed class PublisherStandIn : IDisposable
{
    public const string Refusal = "stand-in: refused";

    private readonly HttpListener http = new();

    /// <summary>Base address, http://127.0.0.1:PORT (no trailing slash).</summary>
    public string Url { get; }

    /// <summary>The notice served; its link points outside the publisher's user page.</summary>
    public string NoticeJson { get; set; } =
        """{"id":"standin-1","title":"Stand-in notice","text":"From the publisher stand-in.","link":"https://elsewhere.example/","linkText":"Open"}""";

    /// <summary>"METHOD /path" of every request received.</summary>
    public List<string> Requests { get; } = [];

    public PublisherStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        http.Prefixes.Add(Url + "/");
        http.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (http.IsListening)
        {
            HttpListenerContext cx;
            try { cx = await http.GetContextAsync(); } catch { return; }
            var path = cx.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add(cx.Request.HttpMethod + " " + path);
            var (status, body) = path switch
            {
                "/ussd" when cx.Request.QueryString["category"] == "NOTICE" => (200, NoticeJson),
                "/activate" or "/claim" => (200, $$"""{"found":false,"notice":"{{Refusal}}"}"""),
                _ => (404, ""),
            };
            var bytes = Encoding.UTF8.GetBytes(body);
            cx.Response.StatusCode = status;
            cx.Response.ContentType = "application/json";
            try { await cx.Response.OutputStream.WriteAsync(bytes); cx.Response.Close(); } catch { }
        }
    }

    public void Dispose() { try { http.Stop(); http.Close(); } catch { } }
}
