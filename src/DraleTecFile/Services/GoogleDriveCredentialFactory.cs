/*
 * Builds Google Cloud Storage access from a service-account JSON. The JSON is looked for first as
 * a file beside the app or in the current directory, and then as a resource embedded in this
 * assembly. The same lookup feeds both the credential and the project id read from the project_id
 * field. CreateCredential and GetProjectId throw InvalidOperationException when no JSON is found.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Google.Api.Gax;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;

namespace BeldaRex.DraleTecFile.Services;

public static class GoogleDriveCredentialFactory
{
    public const string DefaultRelativePath = "Credentials/google-drive-service-account.json";
    public const string ApplicationName = "DraleTec";
    private const string EmbeddedResourceName = "BeldaRex.Credentials.google-drive-service-account.json";

    public static StorageClient CreateStorageClient()
    {
        // EmulatorOrProduction lets the builder connect to a storage emulator when the environment
        // configures one, and to the production service otherwise.
        return new StorageClientBuilder { GoogleCredential = CreateCredential(), EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build();
    }

    public static GoogleCredential CreateCredential()
    {
        // A file on disk is used before the embedded resource, so a deployed file takes precedence
        // over the built-in JSON.
        var jsonPath = ResolveCredentialsPath();
        if (!string.IsNullOrWhiteSpace(jsonPath))
        {
            return GoogleCredential.FromFile(jsonPath);
        }

        var embeddedJson = ReadEmbeddedCredentialsJson();
        if (!string.IsNullOrWhiteSpace(embeddedJson))
        {
            return GoogleCredential.FromJson(embeddedJson);
        }

        throw new InvalidOperationException("Google credentials were not found beside the app or as an embedded resource.");
    }

    public static string GetProjectId()
    {
        // Uses the same file-then-embedded order as CreateCredential, so the project id comes from
        // the JSON that supplies the credential.
        var jsonPath = ResolveCredentialsPath();
        string json;

        if (!string.IsNullOrWhiteSpace(jsonPath))
        {
            json = File.ReadAllText(jsonPath);
        }
        else
        {
            json = ReadEmbeddedCredentialsJson();
        }

        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidOperationException("Google credentials JSON not found.");
        }

        using var doc = JsonDocument.Parse(json);
        // Throws unless project_id exists, is a JSON string and is not blank.
        if (doc.RootElement.TryGetProperty("project_id", out var projectId)
            && projectId.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(projectId.GetString()))
        {
            return projectId.GetString();
        }

        throw new InvalidOperationException("project_id is missing from Google credentials JSON.");
    }

    public static string? ResolveCredentialsPath()
    {
        // Candidates are tried in order, the app's base directory before the current working
        // directory; the first existing file wins and is returned as an absolute path, or null
        // when none exists.
        var candidatePaths = new[]
        {
            Path.Combine(AppContext.BaseDirectory, DefaultRelativePath),
            Path.Combine(Directory.GetCurrentDirectory(), DefaultRelativePath),
            Path.Combine(AppContext.BaseDirectory, "Credentials", "google-drive-service-account.json"),
            Path.Combine(Directory.GetCurrentDirectory(), "Credentials", "google-drive-service-account.json"),
        };

        foreach (var candidatePath in candidatePaths)
        {
            if (File.Exists(candidatePath))
            {
                return Path.GetFullPath(candidatePath);
            }
        }

        return null;
    }

    private static string? ReadEmbeddedCredentialsJson()
    {
        var assembly = typeof(GoogleDriveCredentialFactory).Assembly;
        // A using declaration on a null stream is allowed and only skips disposal, so the null
        // check below can run.
        using var stream = assembly.GetManifestResourceStream(EmbeddedResourceName);
        if (stream == null)
        {
            // Search by suffix in case the namespace prefix differs
            var resourceName = assembly
                .GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("google-drive-service-account.json", StringComparison.OrdinalIgnoreCase));

            // Returns null when no resource name ends with the file name; otherwise the first
            // match in manifest order is read.
            if (resourceName == null)
            {
                return null;
            }

            using var fallbackStream = assembly.GetManifestResourceStream(resourceName);
            if (fallbackStream == null)
            {
                return null;
            }

            using var reader = new StreamReader(fallbackStream);
            return reader.ReadToEnd();
        }

        using var sr = new StreamReader(stream);
        return sr.ReadToEnd();
    }
}
