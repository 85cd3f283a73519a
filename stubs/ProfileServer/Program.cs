// Stands in for the profile service that the Driver Information window reads, updates and removes
// profiles on: it holds profiles and pictures in memory for as long as it runs.
// Start: dotnet run --project stubs/ProfileServer -- --urls http://localhost:5000
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var profiles = new ConcurrentDictionary<int, JsonObject>();
var pictures = new ConcurrentDictionary<int, (byte[] Png, int Version)>();
var version = 0;
var app = WebApplication.Create(args);

app.MapGet("/profiles/{id:int}", (int id) =>
{
    if (!profiles.TryGetValue(id, out var profile))
    {
        return Results.NotFound();
    }

    var answer = (JsonObject)profile.DeepClone();
    answer["pictureUrl"] = pictures.TryGetValue(id, out var picture) ? $"/pictures/{id}?v={picture.Version}" : string.Empty;
    return Results.Json(answer);
});

app.MapPut("/profiles/{id:int}", (int id, JsonObject profile) =>
{
    profiles[id] = profile;
    return Results.NoContent();
});

app.MapDelete("/profiles/{id:int}", (int id) =>
{
    pictures.TryRemove(id, out _);
    return profiles.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound();
});

app.MapGet("/pictures/{id:int}", (int id) =>
    pictures.TryGetValue(id, out var picture) ? Results.Bytes(picture.Png, "image/png") : Results.NotFound());

app.MapPut("/pictures/{id:int}", async (int id, HttpRequest request) =>
{
    using (var body = new MemoryStream())
    {
        await request.Body.CopyToAsync(body);
        pictures[id] = (body.ToArray(), Interlocked.Increment(ref version));
    }

    return Results.NoContent();
});

app.MapDelete("/pictures/{id:int}", (int id) =>
    pictures.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());

app.Run();
