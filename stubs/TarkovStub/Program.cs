/*
 * Stand-in for the outside services that Sources reads and that cannot be reached here: the
 * json.tarkov.dev data service, the escapefromtarkov.fandom.com wiki API and the image hosts.
 * It is an HTTPS proxy on 127.0.0.1: it answers CONNECT for those hosts alone, ends TLS inside
 * the tunnel with a self-signed certificate for their names, made at start and written out as
 * PEM, and answers the GETs from the files under data/. Start: TarkovStub PORT PEM-FILE, then
 * point the program at it with HTTPS_PROXY=http://127.0.0.1:PORT (and SSL_CERT_FILE=PEM-FILE on
 * Linux; on Windows the certificate is added to the current user's trusted roots).
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

const string DataHost = "json.tarkov.dev", WikiHost = "escapefromtarkov.fandom.com";
string[] hosts = { DataHost, WikiHost, "static.wikia.nocookie.net", "static.wikiaoc.org", "assets.tarkov.dev" };
var data = Path.Combine(AppContext.BaseDirectory, "data");

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=TarkovStub", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
foreach (var host in hosts) names.AddDnsName(host);
request.CertificateExtensions.Add(names.Build());
using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
// Reloaded from PFX so that SslStream can use the private key on every platform.
var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
if (OperatingSystem.IsWindows())
{
    using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
    store.Open(OpenFlags.ReadWrite);
    store.Add(X509CertificateLoader.LoadCertificate(made.RawData));
}

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
// The PEM is written once the port listens, so a script can wait for the file.
File.WriteAllText(args[1], made.ExportCertificatePem());
Console.WriteLine($"Stand-in on 127.0.0.1:{args[0]}, certificate in {args[1]}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using (client)
    {
        try
        {
            var stream = client.GetStream();
            var connect = (await ReadHead(stream) ?? "").Split(' ');
            var host = connect.Length > 2 ? connect[1].Split(':')[0] : "";
            if (connect[0] != "CONNECT" || !hosts.Contains(host) || connect[1] != host + ":443")
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                return;
            }
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
            using var tls = new SslStream(stream);
            await tls.AuthenticateAsServerAsync(certificate);
            // Answers GETs on the tunnel until the client closes it.
            while (await ReadHead(tls) is { } head)
            {
                var (status, type, body) = Answer(host, head.Split(' ')[1]);
                var header = $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\n\r\n";
                await tls.WriteAsync(Encoding.ASCII.GetBytes(header));
                await tls.WriteAsync(body);
            }
        }
        catch (Exception error) when (error is IOException or AuthenticationException) { }
    }
}

// Reads a request head up to its blank line; null when the connection ends first.
static async Task<string?> ReadHead(Stream stream)
{
    var head = new StringBuilder();
    var one = new byte[1];
    while (!head.ToString().EndsWith("\r\n\r\n"))
    {
        if (await stream.ReadAsync(one) == 0) return null;
        head.Append((char)one[0]);
    }
    return head.ToString();
}

(string, string, byte[]) Answer(string host, string target)
{
    var uri = new Uri("https://" + host + target);
    var path = Uri.UnescapeDataString(uri.AbsolutePath);
    if (host == WikiHost && (path == "/api.php" || path == "/ru/api.php"))
        return ("200 OK", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Api(path == "/api.php" ? "en" : "ru", HttpUtility.ParseQueryString(uri.Query)).ToJsonString()));
    var file = Path.Combine(data, host + path);
    // The Russian text table, {mode}/{kind}_ru, is one file per kind, served for every mode
    // that has that kind.
    if (host == DataHost && path.EndsWith("_ru") && File.Exists(Path.Combine(data, host + path[..^3])))
        file = Path.Combine(data, host, Path.GetFileName(path));
    if (host == WikiHost || !File.Exists(file)) return ("404 Not Found", "text/plain", Encoding.ASCII.GetBytes("Not found"));
    return ("200 OK", host == DataHost ? "application/json; charset=utf-8" : "image/png", File.ReadAllBytes(file));
}

// The wiki API for one language, formatversion=2: search, langlinks and parse, from the HTML
// pages in data/<wiki>/<en|ru>/ and the redirects and Russian links in links.tsv beside them.
JsonObject Api(string language, System.Collections.Specialized.NameValueCollection query)
{
    var wiki = Path.Combine(data, WikiHost, language);
    var links = File.ReadAllLines(Path.Combine(wiki, "links.tsv")).Select(line => line.Split('\t')).ToList();
    string Resolve(string? title)
    {
        title = (title ?? "").Replace('_', ' ').Trim();
        if (title.Length > 0) title = char.ToUpperInvariant(title[0]) + title[1..];
        return links.FirstOrDefault(link => link[0] == "redirect" && link[1] == title)?[2] ?? title;
    }
    string PageFile(string title) => Path.Combine(wiki, title.Replace(' ', '_') + ".html");
    if (query["action"] == "parse")
    {
        var title = Resolve(query["page"]);
        if (title.Length == 0) return new JsonObject { ["error"] = new JsonObject { ["code"] = "invalidtitle" } };
        if (!File.Exists(PageFile(title))) return new JsonObject { ["error"] = new JsonObject { ["code"] = "missingtitle" } };
        var html = File.ReadAllText(PageFile(title));
        // The revision id is derived from the page's text, so it changes when the file does.
        var revid = BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(html))) % 9000000 + 1000000;
        return new JsonObject { ["parse"] = new JsonObject { ["title"] = title, ["revid"] = revid, ["text"] = html } };
    }
    if (query["action"] == "query" && query["list"] == "search")
    {
        // Every word of the term must occur in a page's title or text, ignoring case.
        var words = (query["srsearch"] ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var hits = new JsonArray();
        foreach (var file in Directory.GetFiles(wiki, "*.html").Order(StringComparer.Ordinal))
        {
            var title = Path.GetFileNameWithoutExtension(file).Replace('_', ' ');
            var text = (title + " " + WebUtility.HtmlDecode(Regex.Replace(File.ReadAllText(file), "<[^>]*>", " "))).ToLowerInvariant();
            if (words.Length > 0 && words.All(text.Contains) && hits.Count < int.Parse(query["srlimit"] ?? "10")) hits.Add(new JsonObject { ["ns"] = 0, ["title"] = title });
        }
        return new JsonObject { ["query"] = new JsonObject { ["search"] = hits } };
    }
    if (query["action"] == "query" && query["prop"] == "langlinks")
    {
        var title = Resolve(query["titles"]);
        var page = new JsonObject { ["ns"] = 0, ["title"] = title };
        var russian = links.FirstOrDefault(link => link[0] == query["lllang"] && link[1] == title);
        if (!File.Exists(PageFile(title))) page["missing"] = true;
        else if (russian != null) page["langlinks"] = new JsonArray(new JsonObject { ["lang"] = russian[0], ["title"] = russian[2] });
        return new JsonObject { ["query"] = new JsonObject { ["pages"] = new JsonArray(page) } };
    }
    return new JsonObject { ["error"] = new JsonObject { ["code"] = "badvalue" } };
}
