/*
 * Sends one text or WhatsApp template message through one of five provider channels chosen by an
 * enum. SendDetailed loads the clinic's third-party settings, merges them with optional per-call
 * credentials and checks that the credential the chosen channel needs is present. It then builds
 * the HttpRequestMessage through that provider's static interceptor and tags it with the clinic
 * and user ids. The request goes to the external API logging service, which returns the provider's
 * response, and the result is reported with status, body and error text. The interceptors read
 * configuration from static Config properties shared by every instance, so each one is assigned
 * before its request is built.
 */
using Chronicle.Services;
using BeldaRex.Interfaces;
using DraleTecCore.Enums;
using DraleTecCore.Models.ClinicSection.ClinicConfig;
using DraleTecModel;
using DraleTecPost.AllSys;
using DraleTecPost.Bee;
using DraleTecPost.SMMControl;
using DraleTecPost.SMSEgypt;
using DraleTecPost.WhatsApp;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using System.Net;

namespace BeldaRex
{
    /// <summary>
    /// Outcome of a single message-channel send. Returned instead of a bare bool so callers
    /// can surface the provider's real HTTP status / body / error to the user.
    /// </summary>
    public record MessageSendResult(
        bool Success,
        int? StatusCode = null,
        string? ResponseBody = null,
        string? Error = null);

    /// <summary>
    /// Inherits db, _externalLogService and the ClinicConfig loader from BaseCommonHelper; each
    /// send also saves pending changes on that shared context.
    /// </summary>
    public class MessageHelper : BaseCommonHelper, IMessageHelper
    {
        /// <summary>
        /// Unlike the WhatsApp settings, these are handed to SMSEgyptInterceptor.Config only inside
        /// the SMSEgypt branch, just before each request is built.
        /// </summary>
        private readonly SMSEgyptConfiguration smsEgyptOptions;
        private readonly WhatsAppConfiguration whatsAppOptions;

        public MessageHelper(
            DraleTecContext db,
            IExternalApiLoggingService externalLogService,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor,
            IOptions<SMSEgyptConfiguration> smsEgyptOptions,
            IOptions<WhatsAppConfiguration> whatsAppOptions)

            : base(db, externalLogService, errorLogger, httpContextAccessor)

        {
            // Options are read once here, so later changes to the bound settings do not reach an
            // existing instance.
            this.smsEgyptOptions = smsEgyptOptions.Value;
            this.whatsAppOptions = whatsAppOptions.Value;
            // The WhatsApp sender builds its requests from the same app-wide settings.
            WhatsAppInterceptor.Config = this.whatsAppOptions;
        }

        /// <summary>
        /// Runs the full SendDetailed path and discards its status code, body and error text,
        /// keeping only the success flag.
        /// </summary>
        public async Task<bool> Message(DraleTecPostTypeEnum postType, string message, StringContent whatsappMessage, string mobile, int clinicId, string userId, MessagingCredentialsConfig? credentials = null)
        {
            var result = await SendDetailed(postType, message, whatsappMessage, mobile, clinicId, userId, credentials);
            return result.Success;
        }

        /// <summary>
        /// Sends over the selected channel and reports the provider's outcome.
        ///
        /// Only an HTTP 200 response counts as a successful send; any other status is
        /// returned together with the response body so the UI can show the reason.
        /// </summary>
        public async Task<MessageSendResult> SendDetailed(DraleTecPostTypeEnum postType, string message, StringContent whatsappMessage, string mobile, int clinicId, string userId, MessagingCredentialsConfig? credentials = null)
        {
            // Loaded on every send, so a change to the clinic's third-party settings applies to
            // the next message. MessagingCredentialsConfig.Merge decides, field by field, whether
            // the per-call credentials or the clinic values win.
            var thirdPartyConfig = await ClinicConfig<ThirdPartyConfig>(clinicId, ClinicConfigTypeEnum.ThirdPartyConfig);
            var merged = MessagingCredentialsConfig.Merge(credentials, thirdPartyConfig);
            HttpRequestMessage httpRequest;
            string logType;

            switch (postType)
            {
                case DraleTecPostTypeEnum.SMSEgypt:
                    // Each missing-credential check returns before any request is built, so
                    // nothing is sent, logged or saved for that call.
                    if (string.IsNullOrEmpty(merged.SMSSenderName))
                        return new MessageSendResult(false, Error: "SMS sender name is not configured.");
                    // The interceptor reads this static property, which is shared across all
                    // instances and threads, so it is set immediately before SendMessage.
                    SMSEgyptInterceptor.Config = smsEgyptOptions;
                    httpRequest = SMSEgyptInterceptor.SendMessage(merged.SMSSenderName, mobile, message);
                    logType = HttpClientRequestLogTypeEnum.SMSEgypt;
                    break;

                case DraleTecPostTypeEnum.AllSys:
                    if (string.IsNullOrEmpty(merged.AllSysApiKey))
                        return new MessageSendResult(false, Error: "AllSys API key is not configured.");
                    httpRequest = AllSysInterceptor.SendMessage(merged.AllSysApiKey, mobile, message);
                    logType = HttpClientRequestLogTypeEnum.AllSys;
                    break;

                case DraleTecPostTypeEnum.SMMControl:
                    if (string.IsNullOrEmpty(merged.SMMControlAccessToken) || string.IsNullOrEmpty(merged.SMMControlInstanceId))
                        return new MessageSendResult(false, Error: "SMM Control access token / instance id is not configured.");
                    httpRequest = SMMControlInterceptor.SendMessage(merged.SMMControlAccessToken, mobile, message, merged.SMMControlInstanceId);
                    logType = HttpClientRequestLogTypeEnum.SMMControl;
                    break;

                case DraleTecPostTypeEnum.Bee:
                    if (string.IsNullOrEmpty(merged.BeeAccessToken))
                        return new MessageSendResult(false, Error: "Bee access token is not configured/saved in the clinic settings.");
                    // Only the token is checked; BeeApiUrl is passed through as merged, even when
                    // it is empty.
                    httpRequest = BeeInterceptor.SendMessage(merged.BeeAccessToken!, merged.BeeApiUrl, mobile, message);
                    logType = HttpClientRequestLogTypeEnum.Bee;
                    break;

                case DraleTecPostTypeEnum.WhatsApp:
                    // This channel sends the prebuilt whatsappMessage body and ignores the plain
                    // message text.
                    if (whatsappMessage == null)
                        return new MessageSendResult(false, Error: "WhatsApp message content is missing.");
                    // A blank or whitespace clinic phone number id falls back to the app-wide one.
                    // For example, merged value "" and app-wide "123" gives the path
                    // "123/messages".
                    var phoneNumberId = !string.IsNullOrWhiteSpace(merged.WhatsAppPhoneNumberId)
                        ? merged.WhatsAppPhoneNumberId
                        : whatsAppOptions.PhoneNumberId;
                    httpRequest = WhatsAppInterceptor.SendTemplateMessage(phoneNumberId + "/messages", whatsappMessage);
                    logType = HttpClientRequestLogTypeEnum.WhatsApp;
                    break;

                // Any enum value not listed above returns a failure without building a request.
                default:
                    return new MessageSendResult(false, Error: $"Unsupported messaging channel: {postType}.");
            }

            // These string keys and value types must match whatever reads the request options
            // later; a different name or type would not be found.
            httpRequest.Options.Set(new HttpRequestOptionsKey<int>("ClinicId"), clinicId);
            httpRequest.Options.Set(new HttpRequestOptionsKey<string>("UserId"), userId);

            try
            {
                // The using statement disposes the response at the end of the try block, after the
                // body below has been read.
                using var result = await _externalLogService.LogAsync(httpRequest, logType);
                // Pending context changes are saved after the send returns and before the body is
                // read.
                await db.SaveChangesAsync();

                var body = result.Content != null ? await result.Content.ReadAsStringAsync() : null;
                // Only exactly 200 counts as success. A 202 reply, for example, yields Success
                // false, StatusCode 202 and Error "Provider returned HTTP 202: " followed by the
                // body.
                var success = result.StatusCode == HttpStatusCode.OK;
                return new MessageSendResult(
                    success,
                    (int)result.StatusCode,
                    body,
                    success ? null : $"Provider returned HTTP {(int)result.StatusCode}: {body}");
            }
            catch (Exception ex)
            {
                // Every exception is reported with this message and no status code, including one
                // thrown by SaveChangesAsync or by reading the body after the provider answered.
                return new MessageSendResult(false, Error: "Could not reach the provider endpoint: " + ex.Message);
            }
        }
    }
}
