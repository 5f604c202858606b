using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace DraleTecPost.AllSys;

/// <summary>Builds the requests of the AllSys SMS gateway; they are sent by the caller.</summary>
public static class AllSysInterceptor
{
    /// <summary>The gateway's address, set by the caller from its configuration.</summary>
    public static string BaseUrl { get; set; }

    /// <summary>One SMS to one mobile, authorised by the clinic's API key.</summary>
    public static HttpRequestMessage SendMessage(string apiKey, string mobile, string message)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/send")
        {
            Content = JsonContent.Create(new { mobile, message }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        return request;
    }
}
