/*
 * Stand-in for the ticketing service's HTTP API, written from the desktop client's calls. All state
 * lives in one JSON data file (--data, else data.json beside the program, first copied from
 * seed.json) that is read on each request and written after each change, so a tester can add a
 * notification or a newer desktop version by editing it. Sessions are Bearer tokens; the login
 * challenge is an HMAC-signed nonce whose proof-of-work the login checks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var dataPath = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
if (!File.Exists(dataPath)) File.Copy(Path.Combine(AppContext.BaseDirectory, "seed.json"), dataPath);
var gate = new object();

JsonObject Load() => (JsonObject)JsonNode.Parse(File.ReadAllText(dataPath))!;
void Save(JsonObject data) => File.WriteAllText(dataPath, data.ToJsonString(new() { WriteIndented = true }));
IResult Error(int status, string detail) => Results.Json(new JsonObject { ["detail"] = detail }, statusCode: status);
string Sign(JsonObject data, string text) =>
    Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(data["secret"]!.ToString()), Encoding.UTF8.GetBytes(text)));

// The signed-in user's email, or null when the Bearer token is missing or unknown.
string? UserOf(HttpContext ctx, JsonObject data)
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ") ? data["sessions"]![auth.Substring(7)]?.ToString() : null;
}

// Runs an endpoint that needs a session and a workspace the user belongs to.
IResult InWorkspace(HttpContext ctx, int ws, Func<JsonObject, string, IResult> handle)
{
    lock (gate)
    {
        var data = Load();
        var user = UserOf(ctx, data);
        if (user is null) return Error(401, "Your session has ended. Sign in again.");
        var workspace = data["workspaces"]!.AsArray().FirstOrDefault(w => (int)w!["id"]! == ws);
        if (workspace?["members"]?[user] is null) return Error(404, "Workspace not found.");
        return handle(data, user);
    }
}

// Leading zero bits of SHA-256("<nonce>:<counter>").
int ZeroBits(string nonce, long counter)
{
    int bits = 0;
    foreach (var b in SHA256.HashData(Encoding.UTF8.GetBytes($"{nonce}:{counter}")))
    {
        if (b == 0) { bits += 8; continue; }
        for (int mask = 0x80; (b & mask) == 0; mask >>= 1) bits++;
        break;
    }
    return bits;
}

app.MapGet("/api/auth/challenge", (string? purpose, string? email) =>
{
    lock (gate)
    {
        var data = Load();
        var difficulty = (int)data["difficulty"]!;
        var id = Guid.NewGuid().ToString("N");
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        return Results.Json(new JsonObject
        {
            ["challenge_id"] = id, ["require_captcha"] = difficulty > 0, ["nonce"] = nonce,
            ["difficulty"] = difficulty, ["sig"] = Sign(data, $"{id}:{nonce}:{difficulty}")
        });
    }
});

app.MapPost("/api/auth/login", async (HttpContext ctx) =>
{
    var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject();
    lock (gate)
    {
        var data = Load();
        var difficulty = (int)data["difficulty"]!;
        if (difficulty > 0)
        {
            var id = body["challenge_id"]?.ToString() ?? "";
            var nonce = body["challenge_nonce"]?.ToString() ?? "";
            var counter = body["challenge_counter"]?.GetValue<long>() ?? -1;
            if (body["challenge_sig"]?.ToString() != Sign(data, $"{id}:{nonce}:{difficulty}") || counter < 0 || ZeroBits(nonce, counter) < difficulty)
                return Error(400, "The security check failed. Try again.");
        }
        var email = body["email"]?.ToString() ?? "";
        var user = data["users"]!.AsArray().FirstOrDefault(u => u!["email"]!.ToString() == email);
        if (user is null || user["password"]!.ToString() != body["password"]?.ToString())
            return Error(401, "Wrong email or password.");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        data["sessions"]![token] = email;
        Save(data);
        return Results.Json(new JsonObject { ["token"] = token, ["email"] = email, ["mfa_stage"] = "ok" });
    }
});

app.MapPost("/api/auth/logout", (HttpContext ctx) =>
{
    lock (gate)
    {
        var data = Load();
        if (UserOf(ctx, data) is null) return Error(401, "Not signed in.");
        data["sessions"]!.AsObject().Remove(ctx.Request.Headers.Authorization.ToString().Substring(7));
        Save(data);
        return Results.Json(new JsonObject { ["ok"] = true });
    }
});

app.MapGet("/api/user-workspaces/mine", (HttpContext ctx) =>
{
    lock (gate)
    {
        var data = Load();
        var user = UserOf(ctx, data);
        if (user is null) return Error(401, "Your session has ended. Sign in again.");
        var list = new JsonArray();
        foreach (var w in data["workspaces"]!.AsArray())
            if (w!["members"]![user] is { } kind)
                list.Add(new JsonObject { ["id"] = w["id"]!.DeepClone(), ["name"] = w["name"]!.DeepClone(), ["access_kind"] = kind.DeepClone() });
        return Results.Json(new JsonObject { ["workspaces"] = list });
    }
});

app.MapGet("/api/tickets/{ws:int}/workspace/notifications", (HttpContext ctx, int ws, string? unread_only) => InWorkspace(ctx, ws, (data, _) =>
{
    var list = new JsonArray();
    foreach (var n in data["notifications"]!.AsArray())
        if ((int)n!["workspace"]! == ws && (unread_only != "1" || !(bool)n["read"]!)) list.Add(n.DeepClone());
    var unread = data["notifications"]!.AsArray().Count(n => (int)n!["workspace"]! == ws && !(bool)n["read"]!);
    return Results.Json(new JsonObject { ["notifications"] = list, ["unread_count"] = unread });
}));

app.MapPost("/api/tickets/{ws:int}/workspace/notifications/{id}/read", (HttpContext ctx, int ws, string id) => InWorkspace(ctx, ws, (data, _) =>
{
    var n = data["notifications"]!.AsArray().FirstOrDefault(n => (int)n!["workspace"]! == ws && n["id"]!.ToString() == id);
    if (n is null) return Error(404, "Notification not found.");
    n["read"] = true;
    Save(data);
    return Results.Json(new JsonObject { ["ok"] = true });
}));

JsonNode? Ticket(JsonObject data, int ws, string ticket) =>
    data["tickets"]!.AsArray().FirstOrDefault(t => (int)t!["workspace"]! == ws && t["id"]!.ToString() == ticket);

app.MapGet("/api/tickets/{ws:int}/workspace/{ticket}/attachments", (HttpContext ctx, int ws, string ticket) => InWorkspace(ctx, ws, (data, _) =>
{
    if (Ticket(data, ws, ticket) is null) return Error(404, "Ticket not found.");
    var list = new JsonArray();
    foreach (var a in data["attachments"]!.AsArray())
        if ((int)a!["workspace"]! == ws && a["ticket"]!.ToString() == ticket)
            list.Add(new JsonObject { ["id"] = a["id"]!.DeepClone(), ["name"] = a["name"]!.DeepClone(), ["mime"] = a["mime"]!.DeepClone(),
                ["size"] = Convert.FromBase64String(a["data"]!.ToString()).Length });
    return Results.Json(new JsonObject { ["attachments"] = list });
}));

app.MapPost("/api/tickets/{ws:int}/workspace/{ticket}/attachments", async (HttpContext ctx, int ws, string ticket, string? name, string? message_id) =>
{
    using var buffer = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(buffer);
    return InWorkspace(ctx, ws, (data, _) =>
    {
        if (Ticket(data, ws, ticket) is null) return Error(404, "Ticket not found.");
        if (buffer.Length == 0) return Error(400, "The file is empty.");
        var id = "a" + Guid.NewGuid().ToString("N").Substring(0, 8);
        data["attachments"]!.AsArray().Add(new JsonObject
        {
            ["id"] = id, ["workspace"] = ws, ["ticket"] = ticket, ["name"] = name ?? "file",
            ["mime"] = ctx.Request.ContentType ?? "application/octet-stream", ["message_id"] = message_id,
            ["data"] = Convert.ToBase64String(buffer.ToArray())
        });
        Save(data);
        return Results.Json(new JsonObject { ["id"] = id, ["name"] = name ?? "file", ["size"] = buffer.Length });
    });
});

app.MapGet("/api/tickets/{ws:int}/workspace/{ticket}/attachments/{att}", (HttpContext ctx, int ws, string ticket, string att) => InWorkspace(ctx, ws, (data, _) =>
{
    var a = data["attachments"]!.AsArray().FirstOrDefault(a => (int)a!["workspace"]! == ws && a["ticket"]!.ToString() == ticket && a["id"]!.ToString() == att);
    return a is null ? Error(404, "Attachment not found.")
        : Results.Bytes(Convert.FromBase64String(a["data"]!.ToString()), a["mime"]!.ToString(), a["name"]!.ToString());
}));

app.MapGet("/api/desktop/latest", () =>
{
    lock (gate)
    {
        var desktop = Load()["desktop"]!;
        return Results.Json(new JsonObject { ["version"] = desktop["version"]!.DeepClone(), ["url"] = desktop["url"]!.DeepClone() });
    }
});

app.MapGet("/api/desktop/installer", () =>
{
    lock (gate) return Results.Bytes(Convert.FromBase64String(Load()["desktop"]!["installer"]!.ToString()), "application/octet-stream");
});

app.Run();
