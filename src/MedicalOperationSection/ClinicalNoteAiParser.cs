/*
 * Turns a free-text clinical transcript into a structured note with complaint, diagnosis,
 * treatment, notes and a set of fields specific to the operation type. When an AI API key is
 * configured, the transcript goes to a chat-completions endpoint that is asked for JSON. The type
 * fields in that reply are then filtered against the allowed list for the operation type and
 * normalized. Without a key, a regex-based parser reads labelled sections ("Diagnosis: ...") in
 * English or Arabic, and leaves the type fields empty. The type-field list drives both the prompt
 * hint and the filtering, so changing it affects both paths.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DraleTecCore.Enums.Table;
using DraleTecCore.Models.MedicalOperationSection;
using Microsoft.Extensions.Configuration;

namespace BeldaRex.MedicalOperationSection
{
    public class ClinicalNoteAiParser : IClinicalNoteAiParser
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _configuration;

        public ClinicalNoteAiParser(IHttpClientFactory httpClientFactory, IConfiguration configuration)
        {
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
        }

        /// <summary>
        /// Validates the transcript before anything else, so an empty transcript throws even when
        /// no key is configured. The API key alone picks the path: a missing or blank key gives the
        /// offline heuristic result with no network call.
        /// </summary>
        public async Task<ParseClinicalNoteResult> ParseAsync(ParseClinicalNoteRequest request, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(request.Transcript))
                throw new InvalidOperationException("Transcript is required.");

            var apiKey = _configuration["Ai:ApiKey"];
            if (string.IsNullOrWhiteSpace(apiKey))
                return HeuristicParse(request);

            return await CallOpenAiCompatibleAsync(request, apiKey, cancellationToken);
        }

        /// <summary>
        /// Sends one chat-completions request and reads the assistant message as JSON. Non-success
        /// status codes, an empty message or undeserializable content all throw
        /// InvalidOperationException, and there is no heuristic fallback on failure.
        /// </summary>
        private async Task<ParseClinicalNoteResult> CallOpenAiCompatibleAsync(
            ParseClinicalNoteRequest request,
            string apiKey,
            CancellationToken cancellationToken)
        {
            // Trailing slashes are trimmed so that appending "/chat/completions" never produces a
            // double slash; both values fall back to built-in defaults when unset.
            var baseUrl = (_configuration["Ai:BaseUrl"] ?? "https://api.openai.com/v1").TrimEnd('/');
            var model = _configuration["Ai:Model"] ?? "gpt-4o-mini";

            // The allowed field names are listed in the prompt. For operation types with no list,
            // the hint is empty and every returned type field is later discarded.
            var schemaHint = string.Join(", ", GetTypeFieldNames((MedicalOperationTypeEnum)request.MedicalOperationTypeId));

            var systemPrompt = "You extract structured clinical notes for an EHR form. "
                + "Return ONLY valid JSON with keys: complaint, diagnosis, treatment, notes, typeFields. "
                + $"typeFields is an object with only these optional keys when present in the note: {schemaHint}. "
                + "Use null for missing values. Keep original language of the clinician (Arabic or English). "
                + "Do not invent medical facts that are not in the transcript.";

            var userPrompt = $"MedicalOperationTypeId={request.MedicalOperationTypeId}\n"
                + $"Transcript:\n{request.Transcript.Trim()}";

            // A low temperature and the json_object response format both push the model toward
            // deterministic, parseable output; the anonymous type serializes to the provider's
            // expected property names as written.
            var body = new
            {
                model,
                temperature = 0.1,
                response_format = new { type = "json_object" },
                messages = new[]
                {
                    new { role = "system", content = systemPrompt },
                    new { role = "user", content = userPrompt }
                }
            };

            var client = _httpClientFactory.CreateClient("ClinicalNoteAiParser");
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/chat/completions");
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            httpRequest.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            using var response = await client.SendAsync(httpRequest, cancellationToken);
            var raw = await response.Content.ReadAsStringAsync(cancellationToken);

            // The error message includes at most the first 500 characters of the provider's body,
            // via Truncate.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"AI provider error ({(int)response.StatusCode}): {Truncate(raw, 500)}");

            using var doc = JsonDocument.Parse(raw);
            // Assumes the standard response shape choices[0].message.content; a missing property
            // throws KeyNotFoundException from JsonDocument rather than the messages below.
            var content = doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
            if (string.IsNullOrWhiteSpace(content))
                throw new InvalidOperationException("AI returned an empty response.");

            // The content string is itself JSON; JsonOptions makes keys like "complaint" or
            // "Complaint" bind to the result properties.
            var parsed = JsonSerializer.Deserialize<ParseClinicalNoteResult>(content, JsonOptions);
            if (parsed == null)
                throw new InvalidOperationException("Failed to deserialize AI response.");

            // A reply without typeFields gets an empty dictionary so FilterTypeFields can iterate
            // it unconditionally.
            parsed.TypeFields ??= new Dictionary<string, object>();
            return FilterTypeFields(parsed, (MedicalOperationTypeEnum)request.MedicalOperationTypeId);
        }

        /// <summary>
        /// Fills each section from the first matching label. Example: "Complaint:
        /// headache\nDiagnosis: migraine" gives Complaint "headache" and Diagnosis "migraine", with
        /// Treatment null.
        /// </summary>
        private static ParseClinicalNoteResult HeuristicParse(ParseClinicalNoteRequest request)
        {
            var text = request.Transcript.Trim();

            var result = new ParseClinicalNoteResult
            {
                Complaint = ExtractSection(text, new[] { "complaint", "شكوى", "الشكاوى", "الشكوى" }),
                Diagnosis = ExtractSection(text, new[] { "diagnosis", "تشخيص", "التشخيص" }),
                Treatment = ExtractSection(text, new[] { "treatment", "علاج", "العلاج", "plan", "خطة" }),
                Notes = ExtractSection(text, new[] { "notes", "order", "ملاحظة", "ملاحظات", "تعليمات" }),
                TypeFields = new Dictionary<string, object?>()
            };

            // When none of the three main sections was labelled, the whole trimmed transcript
            // becomes the complaint so the text is not lost; Notes may still hold a labelled
            // value.
            if (string.IsNullOrWhiteSpace(result.Complaint)
                && string.IsNullOrWhiteSpace(result.Diagnosis)
                && string.IsNullOrWhiteSpace(result.Treatment))
            {
                result.Complaint = text;
            }

            return result;
        }

        /// <summary>
        /// Tries labels in array order and returns the first hit; null when no label matches.
        /// </summary>
        private static string? ExtractSection(string text, string[] labels)
        {
            foreach (var label in labels)
            {
                // A label must start the text or a line, followed by optional spaces and ":"
                // (ASCII or full-width) or "-". The lazy capture runs until the next line that
                // starts with any known label and separator, or to the end of the text. Singleline
                // lets the capture span several lines, so "Plan: rest\nfluids\nNotes: x" captures
                // "rest\nfluids".
                var pattern = $"(?:^|\\n)\\s*(?:{Regex.Escape(label)})\\s*[:：\\-]\\s*(.+?)(?=(?:\\n\\s*(?:complaint|diagnosis|treatment|plan|notes|order|شكوى|الشكاوى|الشكوى|تشخيص|التشخيص|علاج|العلاج|خطة|ملاحظة|ملاحظات|تعليمات)\\s*[:：\\-])|$)";
                var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (match.Success)
                    return match.Groups[1].Value.Trim();
            }

            return null;
        }

        /// <summary>
        /// Keeps only entries whose key is in the type's list, compared case-insensitively, and
        /// whose value is not null. Keys are re-cased to camelCase. Example for Obstetrics: {"Age":
        /// 30, "weight": 80, "lmp": null} becomes {"age": 30}.
        /// </summary>
        private static ParseClinicalNoteResult FilterTypeFields(ParseClinicalNoteResult result, MedicalOperationTypeEnum type)
        {
            var allowed = new HashSet<string>(GetTypeFieldNames(type), StringComparer.OrdinalIgnoreCase);
            var cleaned = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in result.TypeFields)
            {
                if (allowed.Contains(kv.Key) && kv.Value != null)
                {
                    cleaned[ToCamel(kv.Key)] = NormalizeJsonValue(kv.Value);
                }
            }

            result.TypeFields = cleaned;
            return result;
        }

        /// <summary>
        /// Deserialized dictionary values arrive as JsonElement; this converts them to plain CLR
        /// values. Integral numbers become long (30 → 30L) and others become double (2.5). Objects
        /// and arrays become their raw JSON text.
        /// </summary>
        private static object? NormalizeJsonValue(object? value)
        {
            if (value is JsonElement element)
            {
                return element.ValueKind switch
                {
                    JsonValueKind.String => element.GetString(),
                    JsonValueKind.Number => element.TryGetInt64(out var l) ? (object)l : element.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Null => null,
                    _ => element.ToString()
                };
            }

            return value;
        }

        /// <summary>
        /// Lowercases only the first character, e.g. "SemenAnalysis1" → "semenAnalysis1"; empty or
        /// already-lowercase names are returned unchanged.
        /// </summary>
        private static string ToCamel(string name)
        {
            if (string.IsNullOrEmpty(name) || char.IsLower(name[0]))
                return name;

            return char.ToLowerInvariant(name[0]) + name[1..];
        }

        /// <summary>
        /// The single source of allowed type-field names per operation type; any type not listed
        /// yields an empty list.
        /// </summary>
        private static IReadOnlyList<string> GetTypeFieldNames(MedicalOperationTypeEnum type) =>
            type switch
            {
                MedicalOperationTypeEnum.Medical => new[]
                {
                    "caffeineDaily", "sweetsFrequently", "spicyFoods", "chronicDisease",
                    "previousSurgeries", "anyAllergies", "localizedObesity", "pastWeightReductionTrials",
                    "consumeCaffeineDaily", "consumeSweetsFrequently", "useSpicyFoods", "haveChronicDisease",
                    "doPreviousSurgeries", "hasAnyAllergies", "hasLocalizedObesity", "haveIrregularMenstrualCycle",
                    "currentlyPregnantOrBreastfeeding"
                },
                MedicalOperationTypeEnum.Obstetrics => new[]
                {
                    "marriageDuration", "age", "gpa", "lmp", "edd", "rh", "nvd", "cs", "medicalHistory", "surgicalHistory"
                },
                MedicalOperationTypeEnum.Obesity => new[]
                {
                    "lady", "husband", "marriageDuration", "age", "number"
                },
                MedicalOperationTypeEnum.Infertility => new[]
                {
                    "lady", "husband", "marriageDuration", "age", "medicalHistory", "surgicalHistory", "gpa", "lmp",
                    "sex", "nvd", "cs", "maleOccupation", "femaleOccupation", "maleSpecialHabits", "femaleSpecialHabits",
                    "malePreviousMarriage", "femalePreviousMarriage", "semenAnalysis1", "semenAnalysis2", "others",
                    "ultrasound", "hsg", "laparoscopy", "hysteroscopy", "ivfProtocols"
                },
                _ => Array.Empty<string>()
            };

        private static string Truncate(string value, int max) =>
            value.Length <= max ? value : value[..max];

        /// <summary>
        /// Static and shared, so every deserialization of model output uses the same
        /// case-insensitive, camelCase binding.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }
}
