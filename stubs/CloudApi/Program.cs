// Stand-in for the vendor's cloud server that OBRENEX talks to (the real one cannot be had here).
// It keeps in memory what it is sent and answers from that: users and their password hashes,
// registered devices with their tokens, heartbeats and device syncs, device fingerprints, and an
// update manifest built from the release folder given with --releases DIR (files OBRENEX-<version>.zip
// or .exe, notes in OBRENEX-<version>.txt). As a licence server it always refuses.
// Start: dotnet CloudApi.dll --urls http://127.0.0.1:5080 [--releases DIR]
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var releases = app.Configuration["releases"];
var gate = new object();
var users = new Dictionary<string, JsonObject>();      // by user_uuid, or username when it has none
var devices = new Dictionary<string, JsonObject>();    // by device_id
var tokens = new Dictionary<string, string>();         // device token -> device_id
var fingerprints = new Dictionary<string, JsonObject>();
var nextPharmacyId = 1;

string Text(JsonNode? node, string name) => node?[name]?.GetValue<object>()?.ToString() ?? "";
IResult Refuse(int status) => Results.Json(new { success = false, message = "Licence requests are refused by this stand-in server." }, statusCode: status);

// Licence server: always refuses.
app.MapPost("/api/obrenex/register", () => Refuse(403));
app.MapPost("/api/obrenex/recover-license", () => Refuse(403));
app.MapGet("/api/obrenex/business/{uuid}", (string uuid) => Refuse(404));
app.MapGet("/api/obrenex/businesses", () => Refuse(404));

app.MapPost("/api/obrenex/sync-users", (JsonObject body) =>
{
    var deviceUuid = Text(body, "device_uuid") is { Length: > 0 } device ? device : Text(body, "uuid"); // UserRegistrationWindow sends "uuid"
    if (deviceUuid == "" || body["users"] is not JsonArray list)
        return Results.Json(new { success = false, message = "device_uuid and users are required" }, statusCode: 422);
    lock (gate)
    {
        foreach (var user in list.OfType<JsonObject>())
        {
            var key = Text(user, "user_uuid") is { Length: > 0 } uuid ? uuid : Text(user, "username");
            if (key == "") continue;
            var copy = (JsonObject)user.DeepClone();
            copy["device_uuid"] = deviceUuid;
            users[key] = copy;
        }
        return Results.Json(new { success = true, data = new { synced = list.Count } });
    }
});

app.MapPost("/api/obrenex/password-recovery-sync", (JsonObject body) =>
{
    var found = new JsonArray();
    lock (gate)
    {
        foreach (var probe in (body["users"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var uuid = Text(probe, "user_uuid");
            var name = Text(probe, "username");
            var match = users.Values.FirstOrDefault(u => (uuid != "" && Text(u, "user_uuid") == uuid)
                                                      || (name != "" && Text(u, "username") == name));
            if (match != null)
                found.Add(new JsonObject { ["user_uuid"] = Text(match, "user_uuid"), ["username"] = Text(match, "username"), ["password_hash"] = Text(match, "password_hash") });
        }
    }
    return Results.Json(new JsonObject { ["success"] = true, ["data"] = new JsonObject { ["users"] = found } });
});

app.MapPost("/api/obrenex/sync-device-fingerprint", (HttpRequest request, JsonObject body) =>
{
    if (string.IsNullOrWhiteSpace(request.Headers["X-Device-Api-Key"]) || Text(body, "device_id") == "")
        return Results.Json(new { success = false, message = "X-Device-Api-Key and device_id are required" }, statusCode: 422);
    lock (gate)
        fingerprints[Text(body, "device_id")] = body;
    return Results.Json(new { success = true });
});

app.MapPost("/api/device/register", (HttpRequest request, JsonObject body) =>
{
    var deviceId = Text(body, "device_id");
    if (string.IsNullOrWhiteSpace(request.Headers["X-Device-Api-Key"]) || deviceId == "")
        return Results.Json(new { success = false, message = "X-Device-Api-Key and device_id are required" }, statusCode: 401);
    lock (gate)
    {
        // A device registering again keeps its pharmacy id; its old token stops working.
        var id = devices.TryGetValue(deviceId, out var old) ? (int)old["pharmacy_id"]! : nextPharmacyId++;
        foreach (var stale in tokens.Where(t => t.Value == deviceId).Select(t => t.Key).ToList())
            tokens.Remove(stale);
        var token = Guid.NewGuid().ToString("N");
        var device = (JsonObject)body.DeepClone();
        device["pharmacy_id"] = id;
        device["heartbeats"] = 0;
        devices[deviceId] = device;
        tokens[token] = deviceId;
        return Results.Json(new { success = true, device = new { device_token = token }, pharmacy = new { id, name = Text(body, "pharmacy_name") } });
    }
});

IResult Record(HttpRequest request, JsonObject body, Action<JsonObject> update)
{
    var token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
    lock (gate)
    {
        if (!tokens.TryGetValue(token, out var deviceId))
            return Results.Json(new { success = false, message = "Unknown device token" }, statusCode: 401);
        update(devices[deviceId]);
        return Results.Json(new { success = true, data = new { device_id = deviceId, heartbeats = (int)devices[deviceId]["heartbeats"]! } });
    }
}

app.MapPost("/api/device/heartbeat", (HttpRequest request, JsonObject body) => Record(request, body, d =>
{
    d["heartbeats"] = (int)d["heartbeats"]! + 1;
    d["last_heartbeat_at"] = DateTime.UtcNow.ToString("o");
    d["software_version"] = Text(body, "software_version");
}));

app.MapPost("/api/device/sync", (HttpRequest request, JsonObject body) => Record(request, body, d =>
{
    d["last_sync"] = body.DeepClone();
}));

// Update manifest: the highest OBRENEX-<version> file in the release folder.
app.MapGet("/api/updates/manifest", (HttpRequest request) =>
{
    var latest = (releases != null && Directory.Exists(releases) ? Directory.GetFiles(releases, "OBRENEX-*") : Array.Empty<string>())
        .Where(f => Path.GetExtension(f) is ".zip" or ".exe" or ".msi")
        .Select(f => (File: f, Version: Version.TryParse(Path.GetFileNameWithoutExtension(f)["OBRENEX-".Length..], out var v) ? v : null))
        .Where(r => r.Version != null)
        .MaxBy(r => r.Version);
    if (latest.File == null)
        return Results.Json(new { success = false, message = "No release" }, statusCode: 404);
    var notes = Path.ChangeExtension(latest.File, ".txt");
    return Results.Json(new
    {
        version = latest.Version!.ToString(),
        download_url = $"{request.Scheme}://{request.Host}/api/updates/files/{Path.GetFileName(latest.File)}",
        release_notes = File.Exists(notes) ? File.ReadAllText(notes) : null
    });
});

app.MapGet("/api/updates/files/{name}", (string name) =>
{
    var path = releases == null ? null : Path.Combine(releases, Path.GetFileName(name));
    return path != null && File.Exists(path) ? Results.File(path, "application/octet-stream", name) : Results.NotFound();
});

app.Run();
