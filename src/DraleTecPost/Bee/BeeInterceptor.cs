using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace DraleTecPost.Bee;

/// <summary>Builds the requests of the Bee messaging gateway; they are sent by the caller.</summary>
public static class BeeInterceptor
{
    /// <summary>One message to one mobile, posted to the clinic's own Bee address with its token.</summary>
    public static HttpRequestMessage SendMessage(string token, string apiUrl, string mobile, string message)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, apiUrl)
        {
            Content = JsonContent.Create(new { mobile, message }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }
}
