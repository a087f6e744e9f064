/*
 * Fetches game-item data from a JSON data service and from a wiki's API over one shared
 * HttpClient, and turns it into Entry lists and parsed WikiPage objects. Every request goes
 * through ReadResponse, which applies a 24-second timeout linked to the caller's token and a byte
 * limit. Fetch buffers a body into an array, while Catalog streams the large catalogue straight
 * into a token-by-token parser. The catalogue needs two requests in order: first the Russian text
 * table, then the item data, whose names ReadEntry localizes from that table. FindArticle chains
 * Russian and English lookups through Article, which parses the returned HTML on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrivoVex {
    /// <summary>
    /// Every method uses the one HttpClient, and Dispose releases it, so no request can be made
    /// after disposal.
    /// </summary>
    sealed class Sources : IDisposable
    {
        public const string WikiHost = "escapefromtarkov.fandom.com";
        public const string WikiHome = "Escape_from_Tarkov_Wiki";
        const string WikiRoot = "https://" + WikiHost;
        /// <summary>
        /// Catalogue files are at DataRoot + mode + "/" + kind, and the matching Russian text table
        /// adds a "_ru" suffix.
        /// </summary>
        const string DataRoot = "https://json.tarkov.dev/";
        readonly HttpClient http;

        public Sources()
        {
            // Redirects are not followed, so a 3xx answer fails at EnsureSuccessStatusCode in
            // ReadResponse instead of leading on to another URL; cookies are not kept between
            // requests.
            http = new HttpClient(new HttpClientHandler {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = false,
                UseCookies = false
            });
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PrivoVex/1.0 (+https://tarkov-viewer.example/)");
        }

        public async Task<List<Entry>> Catalog(string kind, string mode, CancellationToken token)
        {
            // The text table is fetched whole first, up to 5 MiB (5 << 20), because ReadCatalog
            // needs every translation before it reads the first item. For example, kind "items"
            // and mode "regular" give URLs ending in "regular/items_ru" and "regular/items".
            byte[] locale = await Fetch(DataRoot + mode + "/" + kind + "_ru", 5 << 20, token).ConfigureAwait(false);
            string url = DataRoot + mode + "/" + kind;
            // The item file is parsed straight off the network stream on a worker thread, with
            // LimitedStream given the same 32 << 20 (32 MiB) figure that ReadResponse checks
            // against Content-Length.
            return await ReadResponse(url, 32 << 20, token, (stream, ct) =>
                Task.Run(() => ReadCatalog(new LimitedStream(stream, 32 << 20), locale, kind, ct), ct)).ConfigureAwait(false);
        }

        static List<Entry> ReadCatalog(Stream data, byte[] localeBytes, string kind, CancellationToken token)
        {
            var language = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var json = OpenJson(localeBytes)) {
                var root = JObject.Load(json);
                var table = root["data"] as JObject;
                if (table == null) { throw new InvalidDataException("Tarkov.dev locale schema"); }
                foreach (var text in table) {
                    if (text.Value.Type == JTokenType.String) { language[text.Key] = (string)text.Value; }
                }
            }
            var result = new List<Entry>();
            // Reads tokens until it reaches the property at path data.<kind>, for example
            // data.items. Its value must be an object that maps each item id to an item object,
            // and parsing stops after that one property.
            using (var json = OpenJson(data)) {
                while (json.Read()) {
                    if (json.TokenType == JsonToken.PropertyName && json.Path == "data." + kind) {
                        if (!json.Read()) { break; }
                        if (json.TokenType != JsonToken.StartObject) { break; }
                        while (json.Read() && json.TokenType == JsonToken.PropertyName) {
                            token.ThrowIfCancellationRequested();
                            string id = (string)json.Value;
                            if (!json.Read()) { break; }
                            // An id whose value is not an object is skipped whole and yields no
                            // entry.
                            if (json.TokenType != JsonToken.StartObject) { json.Skip(); continue; }
                            var item = ReadEntry(json, id, language);
                            // Entries whose Name is still empty after localization are dropped.
                            if (!string.IsNullOrEmpty(item.Name)) { result.Add(item); }
                        }
                        break;
                    }
                }
            }
            // An empty result, from a missing data.<kind> property or from no named items, throws
            // as a schema error.
            if (result.Count == 0) { throw new InvalidDataException("Tarkov.dev catalog schema"); }
            // Sorted by Name under Russian culture rules, ignoring case.
            return result.OrderBy(item => item.Name, StringComparer.Create(CultureInfo.GetCultureInfo("ru-RU"), true)).ToList();
        }

        /// <summary>
        /// Expects the reader on the item's StartObject and leaves it on the matching EndObject.
        /// Name, short name and description are held back and handed to Entry.Localize, together
        /// with the text table, at the end.
        /// </summary>
        static Entry ReadEntry(JsonTextReader json, string id, Dictionary<string, string> language)
        {
            var entry = new Entry { Id = id, Alias = "" };
            string name = null, shortName = null, description = null;
            while (json.Read() && json.TokenType == JsonToken.PropertyName) {
                string key = (string)json.Value;
                if (!json.Read()) { break; }
                // Fields whose token type doesn't match the expected one keep their defaults.
                switch (key) {
                case "name": name = json.Value as string; break;
                case "shortName": shortName = json.Value as string; break;
                case "description": description = json.Value as string; break;
                case "wikiLink": entry.Wiki = json.Value as string; break;
                case "normalizedName": entry.Alias = json.Value as string ?? ""; break;
                case "trader": entry.Trader = json.Value as string; break;
                case "taskImageLink":
                // Both image keys write ImageUrl, so whichever comes later in the object wins.
                case "gridImageLink": entry.ImageUrl = json.Value as string; break;
                case "lastLowPrice": if (json.TokenType == JsonToken.Integer) { entry.Last = (long)json.Value; } break;
                case "avg24hPrice": if (json.TokenType == JsonToken.Integer) { entry.Average = (long)json.Value; } break;
                case "width": if (json.TokenType == JsonToken.Integer) { entry.Width = Convert.ToInt32(json.Value); } break;
                case "height": if (json.TokenType == JsonToken.Integer) { entry.Height = Convert.ToInt32(json.Value); } break;
                case "weight": if (json.TokenType == JsonToken.Integer || json.TokenType == JsonToken.Float) { entry.Weight = Convert.ToDouble(json.Value); } break;
                case "lastScan":
                    DateTimeOffset scan;
                    // OpenJson turns off date parsing, so lastScan arrives as a raw string and is
                    // parsed here as UTC when it has no offset. A non-string or unparsable value
                    // leaves LastScan unset.
                    if (DateTimeOffset.TryParse(json.Value as string, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out scan)) { entry.LastScan = scan; }
                    break;
                case "types":
                    if (json.TokenType == JsonToken.StartArray) {
                        // JArray.Load consumes the whole array and leaves the reader on EndArray,
                        // so the Skip below does nothing for this key.
                        var values = JArray.Load(json).Values<string>();
                        entry.NoFlea = values.Contains("noFlea");
                    }
                    break;
                }
                // Skips the nested object or array of an unknown key, so the next Read lands on
                // the following property name; on plain values it does nothing.
                json.Skip();
            }
            entry.Localize(language, name, shortName, description);
            return entry;
        }

        public async Task<string[]> WikiSearch(string term, CancellationToken token)
        {
            // Searches the Russian wiki's main namespace for up to 25 hits and drops hits that
            // have no title.
            var result = await WikiJson(true, "action=query&list=search&srnamespace=0&srlimit=25&srsearch=" + Escape(term), token).ConfigureAwait(false);
            var search = result.SelectToken("query.search") as JArray;
            if (search == null) { throw new InvalidDataException("Wiki search schema"); }
            return search.Select(hit => (string)hit["title"]).Where(title => !String.IsNullOrEmpty(title)).ToArray();
        }

        /// <summary>
        /// Order of lookups: the Russian article named like the entry; then, if entry.Wiki is a
        /// wiki URL, the Russian article at that link when it already points at /ru/wiki/;
        /// otherwise the Russian title that the English page links to; otherwise the English
        /// article itself.
        /// </summary>
        public async Task<WikiPage> FindArticle(Entry entry, CancellationToken token)
        {
            var direct = await Article(entry.Name, true, token).ConfigureAwait(false);
            if (direct != null) { return direct; }
            string slug = TitleFromUrl(entry.Wiki);
            if (slug == null) { return null; }
            // TitleFromUrl has already accepted entry.Wiki as an absolute https wiki URL, so this
            // parse succeeds.
            var link = new Uri(entry.Wiki);
            if (link.AbsolutePath.StartsWith("/ru/wiki/", StringComparison.Ordinal)) {
                return await Article(slug, true, token).ConfigureAwait(false);
            }
            JObject result = await WikiJson(false, "action=query&prop=langlinks&lllang=ru&redirects=1&titles=" + Escape(slug), token).ConfigureAwait(false);
            // With formatversion=2 the pages come back as an array, so this takes the first
            // Russian language link of the first page, or null when there is none.
            string title = (string)result.SelectToken("query.pages[0].langlinks[0].title");
            if (!string.IsNullOrEmpty(title)) {
                WikiPage localized = await Article(title, true, token).ConfigureAwait(false);
                if (localized != null) { return localized; }
            }
            return await Article(slug, false, token).ConfigureAwait(false);
        }

        public async Task<WikiPage> Article(string title, bool russian, CancellationToken token)
        {
            // %7C is an encoded "|", so both the rendered HTML and the revision id are requested;
            // redirects=1 resolves a redirect page to its target.
            JObject result = await WikiJson(russian, "action=parse&prop=text%7Crevid&redirects=1&page=" + Escape(title), token).ConfigureAwait(false);
            string missing = (string)result.SelectToken("error.code");
            // Only a missing or invalid title means there is no article. Any other error lacks
            // parse.text and throws below.
            if (missing == "missingtitle" || missing == "invalidtitle") { return null; }
            string markup = (string)result.SelectToken("parse.text");
            string canonical = (string)result.SelectToken("parse.title");
            if (markup == null || canonical == null) { throw new InvalidDataException("Wiki article schema"); }
            long? revision = (long?)result.SelectToken("parse.revid");
            return await Task.Run(() => ParseArticle(markup, canonical, russian, revision), token).ConfigureAwait(false);
        }

        public static WikiPage ParseArticle(string html, string title, bool russian, long? revision)
        {
            // Syntax checking is off, so malformed markup still loads, and
            // OptionMaxNestedChildNodes caps how deeply nodes may nest.
            HtmlDocument document = new HtmlDocument { OptionMaxNestedChildNodes = 180, OptionCheckSyntax = false };
            document.LoadHtml(html);
            return new WikiPage { Title = title, Original = WikiUrl(title, russian), Document = document, Revision = revision };
        }

        async Task<JObject> WikiJson(bool russian, string query, CancellationToken token)
        {
            string language = russian ? "/ru" : "";
            string url = WikiRoot + language + "/api.php?format=json&formatversion=2&" + query;
            // Wiki answers are capped at 7 MiB and loaded into one JObject on a worker thread.
            byte[] bytes = await Fetch(url, 7 << 20, token).ConfigureAwait(false);
            return await Task.Run(() => { using (var json = OpenJson(bytes)) { return JObject.Load(json); } }, token).ConfigureAwait(false);
        }

        public Task<byte[]> Picture(Uri uri, CancellationToken token)
        {
            // The host is checked before any request, so images come only from the three listed
            // hosts, up to 5 MiB each.
            if (!IsImageHost(uri)) { throw new InvalidDataException("Wiki image host"); }
            return Fetch(uri.AbsoluteUri, 5 << 20, token);
        }

        Task<byte[]> Fetch(string url, int limit, CancellationToken token)
        {
            return ReadResponse(url, limit, token, async (stream, ct) => {
                using (var output = new MemoryStream()) {
                    byte[] buffer = new byte[16384];
                    int count;
                    while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0) {
                        // Counts the bytes actually received, which covers bodies sent without
                        // Content-Length; a body of exactly limit bytes is accepted.
                        if (output.Length + count > limit) { throw new InvalidDataException("Response too large"); }
                        output.Write(buffer, 0, count);
                    }
                    return output.ToArray();
                }
            });
        }

        /// <summary>
        /// Runs one GET and hands the body stream to read. The caller's token and a 24-second timer
        /// share one linked token, and reading headers first lets a declared Content-Length over
        /// the limit be rejected before the body downloads.
        /// </summary>
        async Task<T> ReadResponse<T>(string url, int limit, CancellationToken token, Func<Stream, CancellationToken, Task<T>> read)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                linked.CancelAfter(TimeSpan.FromSeconds(24));
                try {
                    using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                    {
                        // Non-2xx statuses throw here, including the redirects that the handler
                        // does not follow.
                        response.EnsureSuccessStatusCode();
                        long? length = response.Content.Headers.ContentLength;
                        if (length > limit) { throw new InvalidDataException("Response too large"); }
                        // Disposing the stream on cancellation ends a read that is waiting on the
                        // network, rather than letting it block until data arrives.
                        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (linked.Token.Register(stream.Dispose))
                        { return await read(stream, linked.Token).ConfigureAwait(false); }
                    }
                }
                catch (Exception error)
                {
                    // A cancel from the caller surfaces as OperationCanceledException; a cancel
                    // from the timer alone becomes a TimeoutException that wraps the original
                    // error; any other error is rethrown unchanged.
                    token.ThrowIfCancellationRequested();
                    if (linked.IsCancellationRequested) { throw new TimeoutException("The source did not respond", error); }
                    throw;
                }
            }
        }
        static JsonTextReader OpenJson(byte[] bytes) { return OpenJson(new MemoryStream(bytes, false)); }
        static JsonTextReader OpenJson(Stream stream)
        {
            // Dates stay strings, and JSON nested deeper than 128 levels throws.
            return new JsonTextReader(new StreamReader(stream, Encoding.UTF8)) {
                DateParseHandling = DateParseHandling.None, MaxDepth = 128
            };
        }

        public static Uri WikiUrl(string title, bool russian)
        {
            // Spaces become underscores before escaping, so "Some Item" with russian false gives a
            // /wiki/Some_Item path.
            return new Uri(WikiRoot + (russian ? "/ru/wiki/" : "/wiki/") + Escape(title.Replace(' ', '_')));
        }

        /// <summary>
        /// Inverse of WikiUrl: a /ru/wiki/Some_Item path gives "Some Item". It returns null for a
        /// non-https scheme, another host, a path outside /wiki/ and /ru/wiki/, or a bare prefix.
        /// </summary>
        public static string TitleFromUrl(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != WikiHost) { return null; }
            string path = uri.AbsolutePath;
            string prefix = path.StartsWith("/ru/wiki/", StringComparison.Ordinal) ? "/ru/wiki/" : "/wiki/";
            return path.StartsWith(prefix, StringComparison.Ordinal) && path.Length > prefix.Length
                ? Uri.UnescapeDataString(path.Substring(prefix.Length)).Replace('_', ' ') : null;
        }

        public static bool IsImageHost(Uri uri)
        {
            // Needs an absolute https URL on the default port and one of the listed hosts; a null
            // uri gives false.
            return uri != null && uri.IsAbsoluteUri && uri.Scheme == "https" && uri.IsDefaultPort && (
                uri.Host == "static.wikia.nocookie.net" || uri.Host == "static.wikiaoc.org" || uri.Host == "assets.tarkov.dev");
        }

        static string Escape(string value) { return Uri.EscapeDataString(value); }
        public void Dispose() { http.Dispose(); }
    }
}
