/*
 * The contract of the booking helper: Insert takes a Booking and returns one, and seven of the
 * other nine methods return one SearchResponseViewModel page for a clinic, each driven by a
 * BookingSearchModel. Most of the restrictedDoctorId, showUser and filterByClinicBranch parameters
 * default to null or false, so a caller may pass only the model and clinic id, as the example's
 * Search call does.
 */
using DraleTecCore.Enums;
using DraleTecCore.Models;
using DraleTecCore.Models.BookingSection;
using DraleTecModel.BookingSection;

namespace BeldaRex.BookingSection;

/// <summary>The booking jobs: making a booking, the searches and queue, and the booking reports.</summary>
public interface IBookingCommonHelper
{
    /// <summary>
    /// UserTypeEnum tells which user table userId belongs to; operationList may be empty, as in the
    /// example.
    /// </summary>
    Task<Booking> Insert(Booking booking, List<int> operationList, int clinicId, UserTypeEnum userType, string userId);
    Task<SearchResponseViewModel> Search(BookingSearchModel model, int clinicId, bool showUser = false, bool filterByClinicBranch = false, int? restrictedDoctorId = null);
    Task<SearchResponseViewModel> SearchByIds(List<int> bookingIds, BookingSearchModel model, int clinicId, bool showUser = false);
    Task<SearchResponseViewModel> StatusDurationReport(BookingSearchModel model, int clinicId, int? restrictedDoctorId = null);
    Task<SearchResponseViewModel> DoneWithoutOperationReport(BookingSearchModel model, int clinicId, int? restrictedDoctorId = null);
    Task<SearchResponseViewModel> GetAllForSearch(BookingSearchModel model, int clinicId, int? restrictedDoctorId = null);
    /// <summary>
    /// Unlike the rest, it shapes rows from a query the caller has already built, with userDict and
    /// showUser passed through.
    /// </summary>
    Task<List<object>> GetBooking(IQueryable<Booking> query, Dictionary<int, string> userDict, bool showUser, bool includeExtendedFields);
    Task<SearchResponseViewModel> GetBookings(int clinicId, BookingSearchModel model, int? restrictedDoctorId);
    Task<List<object>> GetBookingDetailsbyClinicId(int ClinicId);
    Task<SearchResponseViewModel> SearchPatientBookingDetailDoctorAsync(int clinicId, BookingSearchModel model, int? restrictedDoctorId = null);
}
