// Stand-in for the app's web services, which can't be reached here: the media service (users,
// libraries, update check), the file share API and the accounts check. It answers from its own
// store, a JSON file that it reads at start (ZALVAVEX_SERVICES_STORE, else store.json) and writes
// back when a share changes. Its users are never subscribed, on trial or super users.
//
//   dotnet run --project stubs/ZalvaVexServices --urls http://127.0.0.1:5080
using System.Text.Json;
using System.Text.Json.Nodes;

var storePath = Environment.GetEnvironmentVariable("ZALVAVEX_SERVICES_STORE") ?? "store.json";
var store = File.Exists(storePath) ? JsonNode.Parse(File.ReadAllText(storePath)).AsObject() : new JsonObject();
JsonArray List(string name) => (JsonArray)(store[name] ??= new JsonArray());
string Text(JsonNode node, string name) => node?[name]?.GetValue<string>();
JsonNode Find(string list, string field, string value) =>
    List(list).FirstOrDefault(x => string.Equals(Text(x, field), value, StringComparison.OrdinalIgnoreCase));
void Save() => File.WriteAllText(storePath, store.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

var app = WebApplication.Create(args);

// Media service. Calls with a token need a bearer header, as the sign-in gives one.
bool Unauthorized(HttpRequest request) => !request.Headers.Authorization.ToString().StartsWith("Bearer ");

app.MapGet("/api/user", (HttpRequest request, string id) =>
{
    if (Unauthorized(request)) return Results.Unauthorized();
    var user = Find("users", "Id", id)?.DeepClone();
    if (user == null) return Results.Text("");
    user["IsSubscriptionActive"] = false;
    user["IsTrial"] = false;
    user["IsSuperUser"] = false;
    return Results.Text(user.ToJsonString(), "application/json");
});

app.MapGet("/api/user/verifyuser", (string id, string sessionId) =>
    Results.Text((sessionId != null && Text(Find("users", "Id", id), "SessionId") == sessionId).ToString().ToLowerInvariant()));

app.MapGet("/api/library/{id}", (HttpRequest request, string id) =>
    Unauthorized(request) ? Results.Unauthorized() : Results.Text(Find("libraries", "Id", id)?.ToJsonString() ?? "", "application/json"));

app.MapGet("/api/functions/isappupdateavailable", (bool iswindows, int major, int minor, int build) =>
{
    var latest = Text(store["latestVersion"], iswindows ? "windows" : "mac");
    return Results.Text((latest != null && Version.Parse(latest) > new Version(major, minor, build)).ToString().ToLowerInvariant());
});

// File share API.
app.MapPost("/api/NewFileShare", (JsonObject share) =>
{
    if (Find("shares", "Id", Text(share, "Id")) != null) return Results.Conflict();
    List("shares").Add(share);
    Save();
    return Results.Ok();
});

app.MapPut("/api/UpdateFileShare", (JsonObject share) =>
{
    var old = Find("shares", "Id", Text(share, "Id"));
    if (old == null) return Results.NotFound();
    List("shares")[List("shares").IndexOf(old)] = share;
    Save();
    return Results.Ok();
});

app.MapGet("/api/DeleteFileShare", (string id) =>
{
    var old = Find("shares", "Id", id);
    if (old == null) return Results.NotFound();
    List("shares").Remove(old);
    Save();
    return Results.Ok();
});

app.MapGet("/api/GetFileShare", (string userEmail, string md5Value, string fileName) =>
{
    var share = List("shares").FirstOrDefault(s => Text(s, "FileName") == fileName && Text(s, "Hash") == md5Value
        && (string.Equals(Text(s, "SharedFrom"), userEmail, StringComparison.OrdinalIgnoreCase)
            || (s["SharedTo"]?.AsArray() ?? new JsonArray()).Any(to => string.Equals(to?.GetValue<string>(), userEmail, StringComparison.OrdinalIgnoreCase))));
    return Results.Text(share?.ToJsonString() ?? "", "application/json");
});

// Accounts check: the email and token of an account in the store.
app.MapGet("/api/isuservalid", (string email, string token) =>
    Results.Text((token != null && Text(Find("accounts", "Email", email), "Token") == token).ToString().ToLowerInvariant()));

app.Run();
