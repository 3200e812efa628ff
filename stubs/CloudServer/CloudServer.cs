// Stand-in for the vendor web services that elvezo.CPM (004) talks to and that can't be had here:
// the cloud-pack file host (catalogue TSVs, pack databases, icons, images, EULAs), the two sound
// stores (PSE partner API, SES API) and the web shop's purchase list. It listens on 127.0.0.1 only.
// Files are served from the folder it is given; the stores answer from the catalogue files
// stores/pse.json and stores/ses.json in that folder ({"libraries":[...],"sounds":[...]}, where the
// text {base} stands for this server's address). SES sign-in gives a token to anyone, and a PSE user
// key is any key starting "pse_api_" (the app opens only the vendor's own PSE sign-in page); the shop answers
// that nothing was bought, and a licence activation code is always refused.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CloudServer;

public sealed class CloudServer : IAsyncDisposable
{
    private static readonly JsonDocumentOptions JsonOptions = new() { AllowTrailingCommas = true };
    private readonly WebApplication _app;
    private readonly string _root;
    private readonly ConcurrentDictionary<string, bool> _sesTokens = new();

    /// <summary>Address of the server, e.g. http://127.0.0.1:5123 (no trailing slash).</summary>
    public string BaseUrl { get; private set; } = "";

    private CloudServer(string root, int port)
    {
        _root = Path.GetFullPath(root);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        _app = builder.Build();

        // PSE partner API
        _app.MapGet("/pse/Library", (HttpRequest req) =>
            PseSignedIn(req) ? Json(Catalogue("pse")["libraries"]) : Results.Text("Unauthorized", statusCode: 401));
        _app.MapPost("/pse/Search", PseSearch);
        _app.MapPost("/pse/Sounds", PseSounds);

        // SES API
        _app.MapPost("/ses/oauth/login", SesLogin);
        _app.MapGet("/ses/libraries", (HttpRequest req) =>
            SesSignedIn(req) ? Json(Catalogue("ses")["libraries"]) : Json(new JsonObject { ["error"] = "invalid_token" }, 401));
        _app.MapPost("/ses/search", SesSearch);
        _app.MapPost("/ses/sounds", SesSounds);

        // Web shop: the purchase list is always empty (unpaid); activation codes are refused.
        _app.MapGet("/wp/cloudpacks_g", (string user_id) =>
            string.IsNullOrEmpty(user_id)
                ? Json(new JsonObject { ["code"] = "nouser" })
                : Json(new JsonObject
                {
                    ["count"] = 0, ["id"] = int.TryParse(user_id, out int id) ? id : 0, ["email"] = "", ["username"] = "",
                    ["status"] = "unpaid", ["cloudpacks"] = new JsonArray()
                }));
        _app.MapGet("/wp/activate_license", () => Json(new JsonObject { ["success"] = false, ["license"] = "invalid" }));

        // The generator panel's text-to-sound and text-to-speech service (GeneratorService.cs).
        GeneratorService.Map(_app);

        // Everything else: a file under the folder (cloud packs, images, EULAs, waveform data...).
        _app.MapGet("/{**path}", (string path) =>
        {
            string full = Path.GetFullPath(Path.Combine(_root, path ?? ""));
            if (!full.StartsWith(_root + Path.DirectorySeparatorChar) || !File.Exists(full))
            {
                return Results.NotFound();
            }
            return Results.File(full, "application/octet-stream");
        });
    }

    /// <summary>Starts the server on 127.0.0.1; port 0 takes a free port.</summary>
    public static async Task<CloudServer> StartAsync(string root, int port = 0)
    {
        var server = new CloudServer(root, port);
        await server._app.StartAsync();
        server.BaseUrl = server._app.Urls.First().TrimEnd('/');
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    private JsonObject Catalogue(string store)
    {
        string file = Path.Combine(_root, "stores", store + ".json");
        string text = File.Exists(file) ? File.ReadAllText(file).Replace("{base}", BaseUrl) : "{}";
        var catalogue = JsonNode.Parse(text, null, JsonOptions).AsObject();
        catalogue["libraries"] ??= new JsonArray();
        catalogue["sounds"] ??= new JsonArray();
        return catalogue;
    }

    private static IResult Json(JsonNode node, int status = 200) =>
        Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8, status);

    private static string Str(JsonNode node) =>
        node is JsonValue v && v.TryGetValue(out string s) ? s : node?.ToJsonString() ?? "";

    private static bool Contains(JsonNode sound, string word, params string[] fields) =>
        word.Length == 0 || fields.Any(f => Str(sound[f]).Contains(word, StringComparison.OrdinalIgnoreCase));

    // ---- PSE ----

    private static bool PseSignedIn(HttpRequest req) =>
        req.Headers["pse-api-key"].ToString().Length > 0 && req.Headers["pse-user-key"].ToString().StartsWith("pse_api_");

    /// <summary>
    /// A first request carries query, Filters and pageSize; the answer's continuationToken holds
    /// that query plus the next offset, and a request with only the token continues from it. The
    /// last page has an empty token.
    /// </summary>
    private async Task<IResult> PseSearch(HttpRequest req)
    {
        if (!PseSignedIn(req)) return Results.Text("Unauthorized", statusCode: 401);
        JsonObject query = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync(), null, JsonOptions).AsObject();
        string token = Str(query["continuationToken"]);
        if (token.Length > 0)
        {
            query = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(token))).AsObject();
        }
        int offset = query["offset"]?.GetValue<int>() ?? 0;
        int pageSize = query["pageSize"]?.GetValue<int>() ?? 100;
        if (pageSize <= 0) pageSize = 100;

        string word = Str(query["query"]).Trim().Trim('*').Trim();
        var filters = query["Filters"] as JsonArray ?? new JsonArray();
        var matches = Catalogue("pse")["sounds"].AsArray()
            .Where(s => Contains(s, word, "filename", "description", "category", "subCategory", "library"))
            .Where(s => filters.All(f => PseFilter(s, Str(f["Key"]), Str(f["Value"]))))
            .ToList();

        string next = "";
        if (offset + pageSize < matches.Count)
        {
            var nextQuery = (JsonObject)query.DeepClone();
            nextQuery["offset"] = offset + pageSize;
            next = Convert.ToBase64String(Encoding.UTF8.GetBytes(nextQuery.ToJsonString()));
        }
        return Json(new JsonObject
        {
            ["continuationToken"] = next,
            ["totalCount"] = matches.Count,
            ["sounds"] = new JsonArray(matches.Skip(offset).Take(pageSize).Select(s => s.DeepClone()).ToArray())
        });
    }

    private static bool PseFilter(JsonNode sound, string key, string value)
    {
        if (value.Length == 0) return true;
        switch (key)
        {
            case "libraryId":
            case "category":
            case "subCategory":
                return value.Split(',').Any(v => v.Trim().Equals(Str(sound[key]), StringComparison.OrdinalIgnoreCase));
            case "channelNumber":
                return Str(sound[key]) == value.Trim();
            case "library":
                return Str(sound[key]).Contains(value, StringComparison.OrdinalIgnoreCase);
            default:
                return true;
        }
    }

    private async Task<IResult> PseSounds(HttpRequest req)
    {
        if (!PseSignedIn(req)) return Results.Text("Unauthorized", statusCode: 401);
        var asked = JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync(), null, JsonOptions)["sounds"].AsArray();
        var found = Catalogue("pse")["sounds"].AsArray()
            .Where(s => asked.Any(a => Str(a["soundId"]) == Str(s["id"]) && Str(a["libraryId"]) == Str(s["libraryId"])))
            .Select(s => s.DeepClone()).ToArray();
        return Json(new JsonObject { ["continuationToken"] = "", ["sounds"] = new JsonArray(found) });
    }

    // ---- SES ----

    private async Task<IResult> SesLogin(HttpRequest req)
    {
        var form = await req.ReadFormAsync();
        if (form["grant_type"] != "password" || string.IsNullOrEmpty(form["username"]) || string.IsNullOrEmpty(form["password"]))
        {
            return Json(new JsonObject { ["error"] = "invalid_request", ["error_description"] = "username and password are required" }, 400);
        }
        string token = Guid.NewGuid().ToString("N");
        _sesTokens[token] = true;
        return Json(new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 });
    }

    private bool SesSignedIn(HttpRequest req)
    {
        string auth = req.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ") && _sesTokens.ContainsKey(auth.Substring(7).Trim());
    }

    private async Task<IResult> SesSearch(HttpRequest req)
    {
        if (!SesSignedIn(req)) return Json(new JsonObject { ["error"] = "invalid_token" }, 401);
        string word = (await req.ReadFormAsync())["query"].ToString().Trim();
        var found = Catalogue("ses")["sounds"].AsArray()
            .Where(s => Contains(s, word, "filename", "description", "categories", "subCategories"))
            .Select(s => s.DeepClone()).ToArray();
        return Json(new JsonObject { ["sounds"] = new JsonArray(found) });
    }

    private async Task<IResult> SesSounds(HttpRequest req)
    {
        if (!SesSignedIn(req)) return Json(new JsonObject { ["error"] = "invalid_token" }, 401);
        var form = await req.ReadFormAsync();
        string id = form["id"].ToString(), libraryId = form["libraryId"].ToString();
        var found = Catalogue("ses")["sounds"].AsArray()
            .Where(s => (id.Length == 0 || Str(s["id"]) == id) && (libraryId.Length == 0 || Str(s["libraryId"]) == libraryId))
            .Select(s => s.DeepClone()).ToArray();
        return Json(new JsonObject { ["sounds"] = new JsonArray(found) });
    }
}
