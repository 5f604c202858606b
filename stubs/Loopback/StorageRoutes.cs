// Stand-in for the Google Cloud Storage JSON API, for the calls Google.Cloud.Storage.V1's
// StorageClient makes when STORAGE_EMULATOR_HOST points it here: resumable upload, object
// metadata, media download and delete. It keeps in memory the objects it was sent.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;

public static class StorageRoutes
{
    private sealed record StoredObject(string Bucket, string Name, string ContentType, byte[] Data);

    private static readonly ConcurrentDictionary<string, StoredObject> Objects = new();
    private static readonly ConcurrentDictionary<string, StoredObject> Sessions = new();

    public static void Map(WebApplication app)
    {
        // Starts a resumable upload: the body names the object, the Location answers where its bytes go.
        app.MapPost("/upload/storage/v1/b/{bucket}/o", async (HttpContext ctx, string bucket) =>
        {
            using var meta = await JsonDocument.ParseAsync(Body(ctx.Request));
            var name = meta.RootElement.GetProperty("name").GetString()!;
            var type = meta.RootElement.TryGetProperty("contentType", out var t) ? t.GetString()! : "application/octet-stream";
            var id = Guid.NewGuid().ToString("N");
            Sessions[id] = new StoredObject(bucket, name, type, []);
            ctx.Response.Headers.Location = $"{ctx.Request.Scheme}://{ctx.Request.Host}/upload/storage/v1/b/{bucket}/o?uploadType=resumable&upload_id={id}";
            return Results.Ok();
        });

        // Takes the bytes of a resumable upload (sent whole or in chunks) and stores the object once all have come.
        app.MapPut("/upload/storage/v1/b/{bucket}/o", async (HttpContext ctx, string upload_id) =>
        {
            if (!Sessions.TryGetValue(upload_id, out var session))
                return Results.NotFound();
            using var body = new MemoryStream();
            await Body(ctx.Request).CopyToAsync(body);
            session = session with { Data = [.. session.Data, .. body.ToArray()] };
            Sessions[upload_id] = session;
            // "bytes 0-9/10" ends a 10-byte upload; "bytes 0-9/*" or "bytes 0-9/20" says more is coming.
            var range = ctx.Request.Headers.ContentRange.ToString();
            var total = range[(range.LastIndexOf('/') + 1)..];
            if (total == "*" || (long.TryParse(total, out var length) && length > session.Data.Length))
            {
                ctx.Response.Headers["Range"] = $"bytes=0-{session.Data.Length - 1}";
                return Results.StatusCode(308);
            }
            Sessions.TryRemove(upload_id, out _);
            Objects[Key(session.Bucket, session.Name)] = session;
            return Results.Json(Resource(session));
        });

        // The object's bytes with alt=media, else its metadata. With the emulator host as its base
        // address the client leaves out the "storage/v1" of the real paths.
        app.MapGet("/b/{bucket}/o/{name}", (string bucket, string name, string? alt) =>
            !Objects.TryGetValue(Key(bucket, name), out var o) ? Results.NotFound()
            : alt == "media" ? Results.Bytes(o.Data, o.ContentType) : Results.Json(Resource(o)));

        app.MapDelete("/b/{bucket}/o/{name}", (string bucket, string name) =>
            Objects.TryRemove(Key(bucket, name), out _) ? Results.NoContent() : Results.NotFound());
    }

    // The client gzips what it sends.
    private static Stream Body(HttpRequest request) =>
        request.Headers.ContentEncoding == "gzip" ? new GZipStream(request.Body, CompressionMode.Decompress) : request.Body;

    // Object names hold slashes, which come escaped in one path segment.
    private static string Key(string bucket, string name) => bucket + "/" + Uri.UnescapeDataString(name);

    private static object Resource(StoredObject o) => new
    {
        kind = "storage#object",
        id = $"{o.Bucket}/{o.Name}",
        bucket = o.Bucket,
        name = o.Name,
        contentType = o.ContentType,
        size = o.Data.Length.ToString()
    };
}
