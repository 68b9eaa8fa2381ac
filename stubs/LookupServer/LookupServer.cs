/*
 * Stand-in for the app's phone-home server and for the lookup web services it names, on localhost.
 * Port: first argument, else env LOOKUP_PORT, else 5080. It runs until stopped (Ctrl+C).
 * GET /phonehome       the service stack: the app's phonehome-default.json with this server's address
 *                      and the startup message of startup-message.txt (line 1 title, line 2 the
 *                      "More Details" address, the rest the text; its id changes with the text).
 * GET /upc?code=C      the item of items.json with that UPC, in the list shape below, or none.
 * GET /search?q=WORDS[&type=Video|Book|Audio|Game]   items whose title, creator or genre hold all
 *                      words: {"results":[ one JSON object a line ]}.
 * GET /detail/C        one item's notes (the UPC follow-up page). /cover.png a cover, /news the list.
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

public record Item(string upc, string title, string type, string creator, string year, string genre, string notes);

public static class LookupServer
{
    static readonly JsonSerializerOptions Js = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static string Read(string f) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, f));

    public static void Main(string[] args)
    {
        var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("LOOKUP_PORT") ?? "5080");
        Start(port);
        Console.WriteLine($"Lookup server on http://localhost:{port}/ (stop with Ctrl+C)");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port)
    {
        var l = new HttpListener();
        l.Prefixes.Add($"http://localhost:{port}/");
        l.Start();
        Task.Run(async () =>
        {
            while (l.IsListening)
            {
                HttpListenerContext c;
                try { c = await l.GetContextAsync(); } catch { break; }
                _ = Task.Run(() => Serve(c, $"http://localhost:{port}"));
            }
        });
        return l;
    }

    static void Serve(HttpListenerContext c, string b)
    {
        var q = c.Request.QueryString;
        var path = c.Request.Url.AbsolutePath;
        var items = JsonSerializer.Deserialize<Item[]>(Read("items.json"));
        var type = "application/json";
        byte[] body = null;
        if (path == "/phonehome")
        {
            var m = Read("startup-message.txt").Replace("{base}", b).Split('\n', 3);
            var stack = JsonNode.Parse(Read("phonehome-default.json").Replace("http://localhost:5080", b));
            stack["StartupMessage"] = new JsonObject
            {
                ["MessageId"] = 1 + (long)(uint)string.Join("\n", m).Aggregate(17, (h, ch) => h * 31 + ch),
                ["MessageTitle"] = m[0].Trim(), ["MessageContents"] = m.ElementAtOrDefault(2)?.Trim(),
                ["Platform"] = "all", ["ShowAlways"] = false, ["FollowupUrl"] = m.ElementAtOrDefault(1)?.Trim()
            };
            body = Encoding.UTF8.GetBytes(stack.ToJsonString(Js));
        }
        else if (path == "/upc")
            body = List(items.Where(i => i.upc == q["code"]?.Trim()), b);
        else if (path == "/search")
        {
            var words = (q["q"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var t = q["type"];
            body = List(items.Where(i => words.Length > 0 && words.All(w => $"{i.title} {i.creator} {i.genre}".Contains(w, StringComparison.OrdinalIgnoreCase))
                && (!items.Any(x => x.type == t) || i.type == t)), b);
        }
        else if (path.StartsWith("/detail/") && items.FirstOrDefault(i => i.upc == path[8..]) is Item d)
            body = JsonSerializer.SerializeToUtf8Bytes(new { d.upc, d.title, d.genre, d.notes }, Js);
        else if (path == "/cover.png")
        {
            type = "image/png";
            body = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAACgAAAA8CAIAAACb22+3AAAARUlEQVR42u3ZMREAIAwAscpBCXOFIQw5SEAFZWjufo+Aj7PzS9EYHnMVBAaDwWAwGAwGg8FgMBgMBoPBYDAY3A02vB53AZDwez6YNU8eAAAAAElFTkSuQmCC");
        }
        else if (path == "/news")
        {
            type = "text/plain; charset=utf-8";
            body = Encoding.UTF8.GetBytes(string.Concat(items.Select(i => $"{i.upc}  {i.type,-5}  {i.title}\n")));
        }
        else
            c.Response.StatusCode = 404;
        c.Response.ContentType = type;
        body ??= Encoding.UTF8.GetBytes("{}");
        c.Response.OutputStream.Write(body);
        c.Response.Close();
    }

    static byte[] List(IEnumerable<Item> items, string b) => Encoding.UTF8.GetBytes("{\"results\":[\n" + string.Join(",\n", items.Select(i => JsonSerializer.Serialize(new
    {
        i.upc, i.title, media_type = i.type,
        author = i.type == "Book" ? i.creator : "", artist = i.type == "Audio" ? i.creator : "",
        starring = i.type == "Video" ? i.creator : "", platform = i.type == "Game" ? i.creator : "",
        release_date = i.year, i.genre, image = b + "/cover.png", url = "/detail/" + i.upc
    }, Js))) + "\n]}");
}
