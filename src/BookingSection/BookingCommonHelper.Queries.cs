using DraleTecCore.Enums;
using DraleTecCore.Models.BookingSection;
using DraleTecCore.Models.ClinicSection.ClinicConfig;
using DraleTecModel.BookingSection;
using Microsoft.EntityFrameworkCore;

namespace BeldaRex.BookingSection;

public partial class BookingCommonHelper
{
    /// <summary>
    /// The booking's creator and modifier: each id with the name GetUserNamesAsync found for it.
    /// An id missing from userDict keeps a null Name; a null id gives null.
    /// </summary>
    private object MapUser(Dictionary<string, (string Name, UserTypeEnum Type)> userDict, int bookingId)
    {
        var row = db.Bookings
            .AsNoTracking()
            .Where(b => b.BookingId == bookingId)
            .Select(b => new { b.CreatedId, b.ModifiedId })
            .FirstOrDefault();

        object UserOf(string? id) => id == null ? null : new
        {
            UserId = id,
            Name = userDict != null && userDict.TryGetValue(id, out var user) ? user.Name : null
        };

        return new
        {
            CreatedBy = UserOf(row?.CreatedId),
            ModifiedBy = UserOf(row?.ModifiedId)
        };
    }

    /// <summary>
    /// The queue's bookings of one clinic, with doctor and patient loaded. model.Date is one whole
    /// day; DoctorId, BookingId, ClinicRoomId and ClinicBranchId filter when set. Status and
    /// DoctorStatuses must both match; an empty list filters nothing, and a booking with no doctor
    /// status never matches a doctor-status list.
    /// </summary>
    private async Task<IQueryable<Booking>> BuildDoctorFilterQuery(BookingSearchModel model, int clinicId)
    {
        var query = db.Bookings
            .AsNoTracking()
            .Include(b => b.Doctor)
            .Include(b => b.Patient)
            .Where(b => b.ClinicId == clinicId);

        if (model.Date.HasValue)
        {
            var dayStart = model.Date.Value.Date;
            var nextDay = dayStart.AddDays(1);
            query = query.Where(b => b.Date >= dayStart && b.Date < nextDay);
        }

        if (model.DoctorId != null)
        {
            var doctorId = model.DoctorId.Value;
            query = query.Where(b => b.DoctorId == doctorId);
        }

        if (model.BookingId != null)
        {
            var bookingId = model.BookingId.Value;
            query = query.Where(b => b.BookingId == bookingId);
        }

        if (model.ClinicRoomId != null)
        {
            var roomId = model.ClinicRoomId.Value;
            query = query.Where(b => b.ClinicRoomId == roomId);
        }

        if (model.ClinicBranchId != null)
        {
            var branchId = model.ClinicBranchId.Value;
            query = query.Where(b => b.ClinicBranchId == branchId);
        }

        if (model.Status?.Count > 0)
        {
            var statuses = model.Status;
            query = query.Where(b => statuses.Contains(b.BookingStatusId));
        }

        if (model.DoctorStatuses?.Count > 0)
        {
            var doctorStatuses = model.DoctorStatuses;
            query = query.Where(b => b.DoctorStatus != null && doctorStatuses.Contains(b.DoctorStatus.Value));
        }

        return query;
    }

    /// <summary>
    /// The clinic's queue order from its booking settings. A missing or unreadable row gives the
    /// defaults: start time, earliest first.
    /// </summary>
    private async Task<(bool SortByReservationNumber, bool SortDescending)> GetClinicBookingSortFlags(int clinicId)
    {
        try
        {
            var config = await ClinicConfig<BookingConfig>(clinicId, ClinicConfigTypeEnum.Booking);
            return (config.SortByReservationNumber, config.SortDescending);
        }
        catch
        {
            return (false, false);
        }
    }

    /// <summary>
    /// Orders by reservation number then start time, or by start time alone, both one way; the id
    /// breaks ties so pages stay stable.
    /// </summary>
    private static Task<IQueryable<Booking>> BuildSortedBookingQuery(IQueryable<Booking> query, (bool SortByReservationNumber, bool SortDescending) flags)
    {
        IOrderedQueryable<Booking> sorted;
        if (flags.SortByReservationNumber)
        {
            sorted = flags.SortDescending
                ? query.OrderByDescending(b => b.ReservationNumber).ThenByDescending(b => b.StartTime)
                : query.OrderBy(b => b.ReservationNumber).ThenBy(b => b.StartTime);
        }
        else
        {
            sorted = flags.SortDescending
                ? query.OrderByDescending(b => b.StartTime)
                : query.OrderBy(b => b.StartTime);
        }

        return Task.FromResult<IQueryable<Booking>>(flags.SortDescending
            ? sorted.ThenByDescending(b => b.BookingId)
            : sorted.ThenBy(b => b.BookingId));
    }

    /// <summary>
    /// The queue's filters of the clinic without the status lists, unpaged: the set the important ids
    /// are taken from.
    /// </summary>
    private Task<IQueryable<Booking>> buildSearchQueryAsync(BookingSearchModel model, int clinicId)
    {
        return BuildDoctorFilterQuery(new BookingSearchModel
        {
            Date = model.Date,
            DoctorId = model.DoctorId,
            BookingId = model.BookingId,
            ClinicRoomId = model.ClinicRoomId,
            ClinicBranchId = model.ClinicBranchId
        }, clinicId);
    }
}
