using System.Net.Http.Json;

namespace DraleTecPost.SMSEgypt;

/// <summary>The app-wide SMS Egypt account: the gateway's address and its user name and password.</summary>
public class SMSEgyptConfiguration
{
    public string BaseUrl { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
}

/// <summary>Builds the requests of the SMS Egypt gateway; they are sent by the caller.</summary>
public static class SMSEgyptInterceptor
{
    /// <summary>Set by the caller before a request is built from it.</summary>
    public static SMSEgyptConfiguration Config { get; set; }

    /// <summary>One SMS from the clinic's registered sender name to one mobile.</summary>
    public static HttpRequestMessage SendMessage(string sender, string mobile, string message) =>
        new(HttpMethod.Post, $"{Config.BaseUrl}/send")
        {
            Content = JsonContent.Create(new
            {
                username = Config.UserName,
                password = Config.Password,
                sendername = sender,
                mobiles = mobile,
                message,
            }),
        };
}
