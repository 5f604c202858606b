namespace DraleTecCore.Enums;

/// <summary>The channel a patient message is sent over.</summary>
public enum DraleTecPostTypeEnum
{
    SMSEgypt = 1,
    AllSys = 2,
    SMMControl = 3,
    Bee = 4,
    WhatsApp = 5,
}

/// <summary>The log type each outside request is logged under (IExternalApiLoggingService.LogAsync).</summary>
public static class HttpClientRequestLogTypeEnum
{
    public const string SMSEgypt = "SMSEgypt";
    public const string AllSys = "AllSys";
    public const string SMMControl = "SMMControl";
    public const string Bee = "Bee";
    public const string WhatsApp = "WhatsApp";
}
