/*
 * Integration tests that send through MessageHelper on each channel to HTTP endpoints under the
 * BELDAREX_LOOPBACK_URL gateway path. That gateway records what arrives per mobile number and
 * returns the records from /messages. Each test stores a ThirdPartyConfig as JSON under a new
 * clinic id and sends to a random mobile so recordings don't mix. It then compares the returned
 * MessageSendResult with what the gateway recorded. AllSys and SMMControl addresses are static and
 * set in every test's constructor, SMS Egypt and WhatsApp settings come through options, and Bee's
 * address comes from the clinic config.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using DraleTecCore.Enums;
using DraleTecCore.Models.ClinicSection.ClinicConfig;
using DraleTecModel;
using DraleTecPost.AllSys;
using DraleTecPost.SMMControl;
using DraleTecPost.SMSEgypt;
using DraleTecPost.WhatsApp;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace BeldaRex.Tests;

/// <summary>MessageHelper against the gateway stand-in of stubs/Loopback (GatewayRoutes.cs).</summary>
public class MessageTests : IClassFixture<DatabaseFixture>
{
    private static readonly string Gateway = Environment.GetEnvironmentVariable("BELDAREX_LOOPBACK_URL") + "/gateway";
    /// <summary>
    /// Key is the one credential the gateway accepts; every success case sends it, and each refusal
    /// case uses some other value.
    /// </summary>
    private static readonly string Key = Environment.GetEnvironmentVariable("BELDAREX_GATEWAY_KEY");
    private const string Text = "Your visit is tomorrow at 10:00";
    private readonly DatabaseFixture fixture;
    private readonly Services services = new();

    public MessageTests(DatabaseFixture fixture)
    {
        this.fixture = fixture;
        // The app points the senders' static settings at its gateways at startup; here they are loopback.
        AllSysInterceptor.BaseUrl = Gateway + "/allsys";
        SMMControlInterceptor.BaseUrl = Gateway + "/smmcontrol";
    }

    /// <summary>
    /// A helper over the given context. The SMS Egypt password and the WhatsApp token are Key, and
    /// "app-wide-id" is the WhatsApp sender used when neither the clinic nor the call supplies one.
    /// </summary>
    private MessageHelper Helper(DraleTecContext db) => new(db, services.ExternalLogger, services.ErrorLogger, services.HttpContextAccessor,
        Options.Create(new SMSEgyptConfiguration { BaseUrl = Gateway + "/smsegypt", UserName = "clinic-account", Password = Key }),
        Options.Create(new WhatsAppConfiguration { BaseUrl = Gateway + "/whatsapp", AccessToken = Key, PhoneNumberId = "app-wide-id" }));

    /// <summary>
    /// Saves the config with its own short-lived context, so Send's new context reads it from the
    /// database.
    /// </summary>
    private int Clinic(ThirdPartyConfig config)
    {
        using var db = fixture.CreateContext();
        var clinicId = DatabaseFixture.NewClinicId();
        db.ClinicConfigs.Add(new() { ClinicId = clinicId, TypeId = ClinicConfigTypeEnum.ThirdPartyConfig, Json = JsonConvert.SerializeObject(config) });
        db.SaveChanges();
        return clinicId;
    }

    /// <summary>
    /// Credentials for every channel except WhatsApp, which relies on the app-wide options.
    /// </summary>
    private static ThirdPartyConfig AllSet() => new()
    {
        SMSSenderName = "DrClinic", AllSysApiKey = Key, SMMControlAccessToken = Key, SMMControlInstanceId = "instance-1",
        BeeAccessToken = Key, BeeApiUrl = Gateway + "/bee/send",
    };

    /// <summary>
    /// "010" plus eight random digits gives each test its own number to query recordings by.
    /// </summary>
    private static string NewMobile() => "010" + Random.Shared.Next(10_000_000, 99_999_999);

    /// <summary>
    /// WhatsApp needs this template body; for that channel the gateway records the template name as
    /// the message.
    /// </summary>
    private static StringContent Template(string mobile) => new(JsonConvert.SerializeObject(new
    {
        messaging_product = "whatsapp", to = mobile, type = "template",
        template = new { name = "visit_reminder", language = new { code = "en" } },
    }), Encoding.UTF8, "application/json");

    /// <summary>
    /// Compared by record equality; Sender is null for channels that have no sender.
    /// </summary>
    private record Recorded(string Channel, string Mobile, string Message, string Credential, string Sender);

    private static async Task<List<Recorded>> Arrived(string mobile) =>
        await new HttpClient().GetFromJsonAsync<List<Recorded>>($"{Gateway}/messages?mobile={mobile}");

    private async Task<MessageSendResult> Send(DraleTecPostTypeEnum channel, int clinicId, string mobile, MessagingCredentialsConfig? credentials = null, bool withContent = true)
    {
        using var db = fixture.CreateContext();
        // withContent false passes null content, which WhatsApp refuses before sending.
        return await Helper(db).SendDetailed(channel, Text, withContent ? Template(mobile) : null, mobile, clinicId, "user-1", credentials);
    }

    [Theory]
    [InlineData(DraleTecPostTypeEnum.SMSEgypt, Text, "DrClinic")]
    [InlineData(DraleTecPostTypeEnum.AllSys, Text, null)]
    [InlineData(DraleTecPostTypeEnum.SMMControl, Text, "instance-1")]
    [InlineData(DraleTecPostTypeEnum.Bee, Text, null)]
    [InlineData(DraleTecPostTypeEnum.WhatsApp, "visit_reminder", "app-wide-id")]
    public async Task SendDetailed_ArrivesOnEachChannel(DraleTecPostTypeEnum channel, string text, string? sender)
    {
        var mobile = NewMobile();
        var result = await Send(channel, Clinic(AllSet()), mobile);

        Assert.True(result.Success, result.Error);
        Assert.Equal(200, result.StatusCode);
        // The gateway's reply body must contain "sent" on success.
        Assert.Contains("\"sent\"", result.ResponseBody);
        Assert.Equal(new Recorded(channel.ToString(), mobile, text, Key, sender), Assert.Single(await Arrived(mobile)));
    }

    [Fact]
    public async Task Message_GivesTheSuccessFlag()
    {
        var clinicId = Clinic(AllSet());
        // This clinic has only a wrong AllSys key, so Message returns false and only the first
        // send is recorded.
        var wrongKey = Clinic(new ThirdPartyConfig { AllSysApiKey = "wrong-key" });
        var mobile = NewMobile();
        using var db = fixture.CreateContext();

        Assert.True(await Helper(db).Message(DraleTecPostTypeEnum.AllSys, Text, null, mobile, clinicId, "user-1"));
        Assert.False(await Helper(db).Message(DraleTecPostTypeEnum.AllSys, Text, null, mobile, wrongKey, "user-1"));
        Assert.Equal(Text, Assert.Single(await Arrived(mobile)).Message);
    }

    [Fact]
    public async Task GatewayRefusal_ReportedWithStatusAndBody()
    {
        var mobile = NewMobile();
        // The wrong Bee token gets a 401. The error repeats the response body after "Provider
        // returned HTTP 401: ", and nothing is recorded.
        var result = await Send(DraleTecPostTypeEnum.Bee, Clinic(new ThirdPartyConfig { BeeAccessToken = "wrong-token", BeeApiUrl = Gateway + "/bee/send" }), mobile);

        Assert.Equal((false, 401), (result.Success, result.StatusCode));
        Assert.Contains("invalid credential", result.ResponseBody);
        Assert.Equal("Provider returned HTTP 401: " + result.ResponseBody, result.Error);
        Assert.Empty(await Arrived(mobile));
    }

    [Fact]
    public async Task MissingCredentialsContentOrChannel_RefusedBeforeSending()
    {
        // This config has no sender name, no AllSys key, no SMMControl instance id and no Bee
        // token; its WhatsApp id is set, but that send has no content.
        var clinicId = Clinic(new ThirdPartyConfig { SMMControlAccessToken = Key, WhatsAppPhoneNumberId = "clinic-id" });
        var mobile = NewMobile();

        Assert.Contains("SMS sender name", (await Send(DraleTecPostTypeEnum.SMSEgypt, clinicId, mobile)).Error);
        Assert.Contains("AllSys API key", (await Send(DraleTecPostTypeEnum.AllSys, clinicId, mobile)).Error);
        Assert.Contains("instance id", (await Send(DraleTecPostTypeEnum.SMMControl, clinicId, mobile)).Error);
        Assert.Contains("Bee access token", (await Send(DraleTecPostTypeEnum.Bee, clinicId, mobile)).Error);
        Assert.Contains("content is missing", (await Send(DraleTecPostTypeEnum.WhatsApp, clinicId, mobile, withContent: false)).Error);
        var unsupported = await Send((DraleTecPostTypeEnum)99, clinicId, mobile);
        // Channel 99 gives exactly this result, with every other field at its default.
        Assert.Equal(new MessageSendResult(false, Error: "Unsupported messaging channel: 99."), unsupported);
        // None of these refusals writes to the log.
        Assert.Empty(services.Log);
    }

    [Fact]
    public async Task UnreachableGateway_Reported()
    {
        // The OS picks a free port, and the listener stops at once, so connecting to that port
        // fails.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        AllSysInterceptor.BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // This clinic has a Bee token but no BeeApiUrl, so the Bee send has no address.
        var clinicId = Clinic(new ThirdPartyConfig { AllSysApiKey = Key, BeeAccessToken = Key });

        var closed = await Send(DraleTecPostTypeEnum.AllSys, clinicId, NewMobile());
        // Bee's address is the clinic's BeeApiUrl, passed through even when it is empty.
        var noAddress = await Send(DraleTecPostTypeEnum.Bee, clinicId, NewMobile());

        foreach (var result in new[] { closed, noAddress })
        {
            // With no response there is no status code, only the reach error.
            Assert.Equal((false, null), (result.Success, result.StatusCode));
            Assert.StartsWith("Could not reach the provider endpoint: ", result.Error);
        }
    }

    [Fact]
    public async Task PerCallCredentials_TakeThePlaceOfTheClinics()
    {
        // The clinic's AllSys key and SMMControl token are wrong and its WhatsApp id is blank, so
        // only per-call values or fallbacks can succeed.
        var clinicId = Clinic(new ThirdPartyConfig
        {
            SMSSenderName = "DrClinic", AllSysApiKey = "wrong-key", SMMControlAccessToken = "wrong-token",
            SMMControlInstanceId = "clinic-instance", WhatsAppPhoneNumberId = " ",
        });
        var (a, b, c, d, e) = (NewMobile(), NewMobile(), NewMobile(), NewMobile(), NewMobile());

        Assert.True((await Send(DraleTecPostTypeEnum.AllSys, clinicId, a, MessagingCredentialsHelper.FromBooking(new BookingConfig { AllSysApiKey = Key }))).Success);
        // The per-call token replaces the clinic's, while the instance id still comes from the
        // clinic.
        Assert.True((await Send(DraleTecPostTypeEnum.SMMControl, clinicId, b, MessagingCredentialsHelper.FromFeedback(new OperationRecordFeedbackConfig { SMMControlAccessToken = Key }))).Success);
        // A blank per-call value leaves the clinic's; a blank phone-number id falls back to the app-wide one.
        Assert.True((await Send(DraleTecPostTypeEnum.SMSEgypt, clinicId, c, MessagingCredentialsHelper.FromFeedback(new OperationRecordFeedbackConfig { SMSSenderName = " " }))).Success);
        Assert.True((await Send(DraleTecPostTypeEnum.WhatsApp, clinicId, d)).Success);
        Assert.True((await Send(DraleTecPostTypeEnum.WhatsApp, clinicId, e, MessagingCredentialsHelper.FromBooking(new BookingConfig { WhatsAppPhoneNumberId = "booking-id" }))).Success);

        Assert.Equal(Key, Assert.Single(await Arrived(a)).Credential);
        // The arrival list is fetched twice; each fetch must hold exactly one message.
        Assert.Equal((Key, "clinic-instance"), (Assert.Single(await Arrived(b)).Credential, Assert.Single(await Arrived(b)).Sender));
        Assert.Equal("DrClinic", Assert.Single(await Arrived(c)).Sender);
        Assert.Equal("app-wide-id", Assert.Single(await Arrived(d)).Sender);
        Assert.Equal("booking-id", Assert.Single(await Arrived(e)).Sender);
    }
}
