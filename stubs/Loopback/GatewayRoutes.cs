// Stand-in for the SMS and WhatsApp gateways that MessageHelper sends through (SMS Egypt, AllSys,
// SMM Control, Bee and the WhatsApp Cloud API), which can't be reached from here. Each route takes
// its channel's request, checks the credential it was sent against BELDAREX_GATEWAY_KEY (from this
// program's configuration or environment), records the message and answers 200, or 401 for a wrong
// credential. GET /gateway/messages?mobile=... hands back what was recorded.
using System.Collections.Concurrent;
using System.Text.Json;

public static class GatewayRoutes
{
    public record GatewayMessage(string Channel, string? Mobile, string? Message, string? Credential, string? Sender);

    private static readonly ConcurrentQueue<GatewayMessage> Messages = new();

    public static void Map(WebApplication app)
    {
        var key = app.Configuration["BELDAREX_GATEWAY_KEY"];

        IResult Take(string channel, string? credential, string? mobile, string? message, string? sender = null)
        {
            if (string.IsNullOrEmpty(key) || credential != key)
                return Results.Json(new { error = $"{channel}: invalid credential" }, statusCode: 401);
            Messages.Enqueue(new(channel, mobile, message, credential, sender));
            return Results.Json(new { status = "sent", id = Guid.NewGuid().ToString("N") });
        }
        static string? Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h["Bearer ".Length..] : null;
        static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() : null;

        app.MapPost("/gateway/smsegypt/send", (JsonElement b) =>
            Take("SMSEgypt", Str(b, "password"), Str(b, "mobiles"), Str(b, "message"), Str(b, "sendername")));
        app.MapPost("/gateway/allsys/send", (HttpRequest r, JsonElement b) =>
            Take("AllSys", Bearer(r), Str(b, "mobile"), Str(b, "message")));
        app.MapPost("/gateway/smmcontrol/send", (JsonElement b) =>
            Take("SMMControl", Str(b, "access_token"), Str(b, "number"), Str(b, "message"), Str(b, "instance_id")));
        app.MapPost("/gateway/bee/send", (HttpRequest r, JsonElement b) =>
            Take("Bee", Bearer(r), Str(b, "mobile"), Str(b, "message")));
        // A template message: the text recorded is the template's name; the sender is the phone-number id.
        app.MapPost("/gateway/whatsapp/{phoneNumberId}/messages", (string phoneNumberId, HttpRequest r, JsonElement b) =>
            Take("WhatsApp", Bearer(r), Str(b, "to"), b.TryGetProperty("template", out var t) ? Str(t, "name") : null, phoneNumberId));
        app.MapGet("/gateway/messages", (string? mobile) => Messages.Where(m => mobile == null || m.Mobile == mobile));
    }
}
