using static DraleTecCore.Enums.BookingEnum;

namespace DraleTecCore.Helpers;

public static class BookingStatusDurationHelper
{
    /// <summary>
    /// Whole minutes a booking spent waiting for the doctor and in session, from its status logs:
    /// each status lasts until the next log. The last status is counted up to <paramref name="now"/>
    /// (UTC now when null) only while it is still the booking's current status.
    /// </summary>
    public static (long WaitingMinutes, long InSessionMinutes) Calculate(
        int currentStatus, IEnumerable<(int BookingStatusId, DateTime CreatedDate)> tuples, DateTime? now = null)
    {
        var logs = tuples.OrderBy(l => l.CreatedDate).ToList();
        TimeSpan waiting = TimeSpan.Zero, inSession = TimeSpan.Zero;
        for (var i = 0; i < logs.Count; i++)
        {
            DateTime end;
            if (i + 1 < logs.Count)
                end = logs[i + 1].CreatedDate;
            else if (logs[i].BookingStatusId == currentStatus)
                end = now ?? DateTime.UtcNow;
            else
                continue;

            var span = end - logs[i].CreatedDate;
            if (logs[i].BookingStatusId == (int)BookingStatusEnum.WaitingPatient)
                waiting += span;
            else if (logs[i].BookingStatusId == (int)BookingStatusEnum.InSession)
                inSession += span;
        }
        return ((long)waiting.TotalMinutes, (long)inSession.TotalMinutes);
    }
}
