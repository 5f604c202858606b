/*
 * Copies the messaging credential fields of two clinic config sections into a
 * MessagingCredentialsConfig, the optional per-call override that the message sender merges with
 * clinic settings.
 */
using DraleTecCore.Models.ClinicSection.ClinicConfig;

namespace BeldaRex
{
    /// <summary>
    /// Projects a typed config section into the per-credential override object.
    /// </summary>
    public static class MessagingCredentialsHelper
    {
        /// <summary>
        /// Copies seven credential fields; SenderApiBaseUrl is not set here, so it keeps its
        /// default value.
        /// </summary>
        public static MessagingCredentialsConfig FromBooking(BookingConfig config) => new MessagingCredentialsConfig
        {
            SMSSenderName = config.SMSSenderName,
            AllSysApiKey = config.AllSysApiKey,
            SMMControlInstanceId = config.SMMControlInstanceId,
            SMMControlAccessToken = config.SMMControlAccessToken,
            WhatsAppPhoneNumberId = config.WhatsAppPhoneNumberId,
            BeeApiUrl = config.BeeApiUrl,
            BeeAccessToken = config.BeeAccessToken,
        };

        /// <summary>
        /// Copies the same seven fields as FromBooking plus SenderApiBaseUrl.
        /// </summary>
        public static MessagingCredentialsConfig FromFeedback(OperationRecordFeedbackConfig config) => new MessagingCredentialsConfig
        {
            SMSSenderName = config.SMSSenderName,
            AllSysApiKey = config.AllSysApiKey,
            SMMControlInstanceId = config.SMMControlInstanceId,
            SMMControlAccessToken = config.SMMControlAccessToken,
            WhatsAppPhoneNumberId = config.WhatsAppPhoneNumberId,
            BeeApiUrl = config.BeeApiUrl,
            BeeAccessToken = config.BeeAccessToken,
            SenderApiBaseUrl = config.SenderApiBaseUrl,
        };
    }
}
