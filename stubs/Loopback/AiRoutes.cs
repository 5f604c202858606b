// Stands in for an OpenAI-compatible chat-completions API (POST {Ai:BaseUrl}/chat/completions, the
// base URL here being {loopback}/v1), which ClinicalNoteAiParser calls when Ai:ApiKey is set. Like a
// model asked for a structured clinical note, it reads the transcript from the user message and
// answers in the chat-completions shape, the message content a JSON object of complaint, diagnosis,
// treatment, notes and typeFields. It refuses, as the API does, a request without a bearer key
// (401) and one for a model it does not serve (404).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static class AiRoutes
{
    private static readonly string[] ServedModels = { "gpt-4o-mini", "gpt-4o" };

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            var auth = request.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ") || auth.Length <= "Bearer ".Length)
                return Error(401, "You didn't provide an API key.", null);

            var body = await JsonNode.ParseAsync(request.Body);
            var model = body?["model"]?.GetValue<string>() ?? "";
            if (!ServedModels.Contains(model))
                return Error(404, $"The model `{model}` does not exist or you do not have access to it.", "model_not_found");

            var user = body!["messages"]!.AsArray().LastOrDefault(m => m?["role"]?.GetValue<string>() == "user");
            var text = user?["content"]?.GetValue<string>() ?? "";
            var at = text.IndexOf("Transcript:", StringComparison.Ordinal);
            var transcript = at < 0 ? text : text[(at + "Transcript:".Length)..];

            var content = Extract(transcript).ToJsonString();
            return Results.Json(new
            {
                id = $"chatcmpl-{Guid.NewGuid():N}",
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } },
                usage = new { prompt_tokens = text.Split(' ').Length, completion_tokens = content.Split(' ').Length, total_tokens = text.Split(' ').Length + content.Split(' ').Length }
            });
        });
    }

    /// <summary>
    /// Each "name=value" pair becomes a type field (a number when it reads as one), and it reports
    /// every pair it finds, not only the prompt's keys, so the caller's own list decides. Each other
    /// sentence goes to the field its words point at, and the rest to notes.
    /// </summary>
    private static JsonObject Extract(string transcript)
    {
        var typeFields = new JsonObject();
        var pair = new Regex(@"\b([A-Za-z][A-Za-z0-9]*)\s*=\s*([^\s,;]+)");
        foreach (Match m in pair.Matches(transcript))
        {
            var v = m.Groups[2].Value.TrimEnd('.', '!', '?', '؟');
            typeFields[m.Groups[1].Value] = long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? JsonValue.Create(n) : JsonValue.Create(v);
        }

        var kinds = new (string Field, string[] Words)[]
        {
            ("complaint", new[] { "complain", "presents with", "suffers", "يشكو", "تشكو", "شكوى" }),
            ("diagnosis", new[] { "diagnos", "impression", "تشخيص" }),
            ("treatment", new[] { "prescri", "treat", "start", "علاج", "وصف" }),
        };
        var found = new Dictionary<string, List<string>>();
        foreach (var part in Regex.Split(pair.Replace(transcript, ""), @"(?<=[.!?؟])\s+|\n+"))
        {
            var sentence = part.Trim().TrimEnd('.', '!', '?', '؟', ' ');
            if (sentence.Length == 0) continue;
            var field = kinds.FirstOrDefault(k => k.Words.Any(w => sentence.Contains(w, StringComparison.OrdinalIgnoreCase))).Field ?? "notes";
            (found.TryGetValue(field, out var list) ? list : found[field] = new List<string>()).Add(sentence);
        }

        var result = new JsonObject();
        foreach (var field in new[] { "complaint", "diagnosis", "treatment", "notes" })
            result[field] = found.TryGetValue(field, out var list) ? string.Join("; ", list) : null;
        result["typeFields"] = typeFields;
        return result;
    }

    private static IResult Error(int status, string message, string? code) =>
        Results.Json(new { error = new { message, type = "invalid_request_error", param = (string?)null, code } }, statusCode: status);
}
