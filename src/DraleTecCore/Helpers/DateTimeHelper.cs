using System.Globalization;

namespace DraleTecCore.Helpers;

public static class DateTimeHelper
{
    /// <summary>The same day at the given time; null stays null.</summary>
    public static DateTime? ChangeTime(this DateTime? dateTime, int hours, int minutes, int seconds, int milliseconds) =>
        dateTime?.Date.Add(new TimeSpan(0, hours, minutes, seconds, milliseconds));

    /// <summary>The date at midnight.</summary>
    public static DateTime ResetTime(DateTime dateTime) => dateTime.Date;

    /// <summary>Reads a time of day such as "09:30" or "09:30:15".</summary>
    public static TimeSpan ParseTime(string time) => TimeSpan.Parse(time, CultureInfo.InvariantCulture);
}
