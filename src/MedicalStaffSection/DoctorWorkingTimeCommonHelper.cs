/*
 * Answers whether, and between which times, a doctor works at a clinic branch on a given date. A
 * dated exception takes precedence over the weekly schedule. A cancelled exception means no hours,
 * and an exception with both times replaces the weekly hours. Otherwise the weekly row for that
 * weekday is used, preferring the branch-specific row over one with no branch. The availability
 * checks below all go through GetWorkingHoursForDate, so they share this precedence.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Chronicle.Services;
using DraleTecCore.Helpers;
using DraleTecModel;
using DraleTecModel.MedicalStaffSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace BeldaRex.MedicalStaffSection
{
    public class DoctorWorkingTimeCommonHelper : BaseCommonHelper, IDoctorWorkingTimeCommonHelper
    {
        public DoctorWorkingTimeCommonHelper(DraleTecContext db, IExternalApiLoggingService externalLogService,
            IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        public async Task<bool> HasWorkingHoursForDate(int clinicId, int doctorId, int clinicBranchId, DateTime date)
        {
            var hours = await GetWorkingHoursForDate(clinicId, doctorId, clinicBranchId, date);
            return hours.HasValue;
        }

        /// <summary>
        /// Returns null when the doctor does not work that day, either through a cancelled
        /// exception or no matching weekly row.
        /// </summary>
        public async Task<(TimeSpan Start, TimeSpan End)?> GetWorkingHoursForDate(
            int clinicId, int doctorId, int clinicBranchId, DateTime date)
        {
            var target = DateTimeHelper.ResetTime(date);

            var exception = await TryGetException(clinicId, doctorId, clinicBranchId, target);
            if (exception != null)
            {
                if (exception.IsCancelled)
                    return null;

                // An exception missing either time does not override anything; the code falls
                // through to the weekly schedule.
                if (!string.IsNullOrWhiteSpace(exception.StartTime) && !string.IsNullOrWhiteSpace(exception.EndTime))
                    return (DateTimeHelper.ParseTime(exception.StartTime), DateTimeHelper.ParseTime(exception.EndTime));
            }

            // Matches rows for this branch or with no branch; ordering by the boolean puts the
            // branch-specific row first, so a clinic-wide row only applies when the branch has
            // none.
            var workingTime = await db.DoctorWorkingTimes
                .AsNoTracking()
                .Where(wt => wt.ClinicId == clinicId
                    && wt.DoctorId == doctorId
                    && wt.DayOfWeek == target.DayOfWeek
                    && (wt.BranchId == clinicBranchId || wt.BranchId == null))
                .OrderByDescending(wt => wt.BranchId == clinicBranchId)
                .ThenByDescending(wt => wt.BranchId)
                .FirstOrDefaultAsync();

            if (workingTime == null)
                return null;

            return (DateTimeHelper.ParseTime(workingTime.StartTime), DateTimeHelper.ParseTime(workingTime.EndTime));
        }

        /// <summary>
        /// Both bounds are inclusive. Example: with hours 09:00–17:00, 16:30–17:00 is within but
        /// 16:30–17:15 is not. No working hours always gives false.
        /// </summary>
        public async Task<bool> IsWithinDoctorWorkingHours(
            int clinicId, int doctorId, int clinicBranchId, DateTime date, TimeSpan startTime, TimeSpan endTime)
        {
            var hours = await GetWorkingHoursForDate(clinicId, doctorId, clinicBranchId, date);
            if (!hours.HasValue)
                return false;

            return startTime >= hours.Value.Start && endTime <= hours.Value.End;
        }

        /// <summary>
        /// Reads working-time exceptions. If the exceptions table is missing from the database,
        /// the error is logged and only recurring hours are used.
        /// </summary>
        private async Task<DoctorWorkingTimeException> TryGetException(int clinicId, int doctorId,
            int clinicBranchId, DateTime target)
        {
            try
            {
                // An exception covers the target when DateFrom <= target <= DateTo. Among several,
                // a row for this branch beats a row with BranchId 0, then the most recently
                // created wins.
                return await db.DoctorWorkingTimeExceptions
                    .AsNoTracking()
                    .Where(e => e.ClinicId == clinicId
                        && e.DoctorId == doctorId
                        && (e.BranchId == clinicBranchId || e.BranchId == 0)
                        && e.DateFrom <= target
                        && e.DateTo >= target)
                    .OrderByDescending(e => e.BranchId == clinicBranchId)
                    .ThenByDescending(e => e.CreatedDate)
                    .FirstOrDefaultAsync();
            }
            catch (Exception ex) when (IsMissingExceptionsTable(ex))
            {
                await LogError(ex, new { clinicId, doctorId, clinicBranchId, target });
                return null;
            }
        }

        /// <summary>
        /// Walks the inner-exception chain, since the provider's message naming the table may be
        /// wrapped by outer exceptions.
        /// </summary>
        private static bool IsMissingExceptionsTable(Exception ex)
        {
            while (ex != null)
            {
                if (ex.Message.Contains("DoctorWorkingTimeExceptions", StringComparison.OrdinalIgnoreCase))
                    return true;

                ex = ex.InnerException;
            }

            return false;
        }
    }
}
