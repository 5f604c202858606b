using System.Net.Http.Json;

namespace DraleTecPost.SMMControl;

/// <summary>Builds the requests of the SMM Control messaging gateway; they are sent by the caller.</summary>
public static class SMMControlInterceptor
{
    /// <summary>The gateway's address, set by the caller from its configuration.</summary>
    public static string BaseUrl { get; set; }

    /// <summary>One text message to one number, through the clinic's instance and its access token.</summary>
    public static HttpRequestMessage SendMessage(string token, string mobile, string message, string instanceId) =>
        new(HttpMethod.Post, $"{BaseUrl}/send")
        {
            Content = JsonContent.Create(new
            {
                number = mobile,
                type = "text",
                message,
                instance_id = instanceId,
                access_token = token,
            }),
        };
}
