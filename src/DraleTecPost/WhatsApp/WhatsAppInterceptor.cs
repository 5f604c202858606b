using System.Net.Http.Headers;

namespace DraleTecPost.WhatsApp;

/// <summary>The app-wide WhatsApp Cloud API settings: the versioned base address, the access token and the default sending number.</summary>
public class WhatsAppConfiguration
{
    public string BaseUrl { get; set; }
    public string AccessToken { get; set; }
    public string PhoneNumberId { get; set; }
}

/// <summary>Builds the requests of the WhatsApp Cloud API; they are sent by the caller.</summary>
public static class WhatsAppInterceptor
{
    /// <summary>Set by MessageHelper from the WhatsApp options it is given.</summary>
    public static WhatsAppConfiguration Config { get; set; }

    /// <summary>Posts the given message (a template message's JSON) to BaseUrl/path with the access token.</summary>
    public static HttpRequestMessage SendTemplateMessage(string path, HttpContent content)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"{Config.BaseUrl}/{path}") { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Config.AccessToken);
        return request;
    }
}
