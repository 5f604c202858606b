namespace DraleTecCore.Models.ClinicSection.ClinicConfig;

/// <summary>Settings read from the clinic's General row.</summary>
public class GeneralConfig
{
    /// <summary>The clinic's bucket or container at its file storage provider.</summary>
    public string? HolderName { get; set; }
    /// <summary>Hour (0-23) at which the clinic's business day starts.</summary>
    public int DayStartHour { get; set; }
}

/// <summary>Settings read from the clinic's OperationRecord row.</summary>
public class OperationRecordConfig
{
    public bool EnableBookCustomPackage { get; set; }
}

/// <summary>
/// The credentials of each messaging channel. A clinic keeps its own in ThirdPartyConfig; booking
/// and feedback messages may carry others.
/// </summary>
public class MessagingCredentialsConfig
{
    public string? SMSSenderName { get; set; }
    public string? AllSysApiKey { get; set; }
    public string? SMMControlInstanceId { get; set; }
    public string? SMMControlAccessToken { get; set; }
    public string? WhatsAppPhoneNumberId { get; set; }
    public string? BeeApiUrl { get; set; }
    public string? BeeAccessToken { get; set; }
    public string? SenderApiBaseUrl { get; set; }

    /// <summary>Each per-call value that is set wins; the clinic's value fills the rest.</summary>
    public static MessagingCredentialsConfig Merge(MessagingCredentialsConfig? credentials, ThirdPartyConfig? thirdPartyConfig) => new()
    {
        SMSSenderName = Pick(credentials?.SMSSenderName, thirdPartyConfig?.SMSSenderName),
        AllSysApiKey = Pick(credentials?.AllSysApiKey, thirdPartyConfig?.AllSysApiKey),
        SMMControlInstanceId = Pick(credentials?.SMMControlInstanceId, thirdPartyConfig?.SMMControlInstanceId),
        SMMControlAccessToken = Pick(credentials?.SMMControlAccessToken, thirdPartyConfig?.SMMControlAccessToken),
        WhatsAppPhoneNumberId = Pick(credentials?.WhatsAppPhoneNumberId, thirdPartyConfig?.WhatsAppPhoneNumberId),
        BeeApiUrl = Pick(credentials?.BeeApiUrl, thirdPartyConfig?.BeeApiUrl),
        BeeAccessToken = Pick(credentials?.BeeAccessToken, thirdPartyConfig?.BeeAccessToken),
        SenderApiBaseUrl = Pick(credentials?.SenderApiBaseUrl, thirdPartyConfig?.SenderApiBaseUrl),
    };

    private static string? Pick(string? perCall, string? clinic) => string.IsNullOrWhiteSpace(perCall) ? clinic : perCall;
}

/// <summary>The clinic's own messaging credentials (its ThirdPartyConfig row).</summary>
public class ThirdPartyConfig : MessagingCredentialsConfig
{
}

/// <summary>Settings read from the clinic's Booking row: booking messages and the queue's order.</summary>
public class BookingConfig : MessagingCredentialsConfig
{
    /// <summary>Order the queue by reservation number before start time.</summary>
    public bool SortByReservationNumber { get; set; }
    /// <summary>Latest first.</summary>
    public bool SortDescending { get; set; }
}

/// <summary>Settings of the messages that ask patients for feedback after an operation.</summary>
public class OperationRecordFeedbackConfig : MessagingCredentialsConfig
{
}
