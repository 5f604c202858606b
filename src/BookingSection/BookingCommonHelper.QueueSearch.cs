/*
 * Builds one page of clinic booking search results from a strict filter query and, for certain
 * status combinations, up to two extra queries whose pages are merged in without duplicate booking
 * ids. The merged bookings are then enriched with two batch lookups: whether each booking has any
 * BookingAction, and one status log per booking. An unpaged base query then yields two id sets
 * that mark "important" bookings across the whole filter, not just the returned page. Query
 * building, sorting and counting are handed to BuildDoctorFilterQuery, GetClinicBookingSortFlags,
 * BuildSortedBookingQuery and buildSearchQueryAsync.
 */
using System.Linq.Expressions;
using AutoMapper;
using Google.Apis.Util;
using DraleTecCore.Enums;
using DraleTecCore.Models;
using DraleTecCore.Models.BookingSection;
using DraleTecModel;
using DraleTecModel.BookingSection;
using DraleTecModel.ClinicSection;
using DraleTecModel.PatientSection;
using DraleTecModel.UserSection;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
namespace BeldaRex.BookingSection
{
    public partial class BookingCommonHelper : BaseCommonHelper, IBookingCommonHelper
    {
        /// <summary>
        /// Returns the merged page, a total taken from the strict query only, and the two
        /// important-id sets. The passed model is changed in place: its DoctorId is overwritten
        /// when restrictedDoctorId is given, so the caller sees that change too.
        /// </summary>
        public async Task<SearchResponseViewModel> GetAllForSearch(
            DraleTecCore.Models.BookingSection.BookingSearchModel model,
            int clinicId,
            int? restrictedDoctorId = null)
        {
            // A restricted doctor takes precedence over the client's DoctorId, as in Search.
            model.DoctorId = restrictedDoctorId ?? model.DoctorId;

            // Null filters become empty lists so the Contains and Intersect calls below cannot
            // throw; the strict model receives these lists rather than nulls.
            var statuses = model.Status ?? new List<int>();
            var doctorStatuses = model.DoctorStatuses ?? new List<int>();

            // Cast to int because Status and DoctorStatuses hold plain ints, not enum values.
            var waitingStatus = (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.WaitingPatient;
            var inSessionStatus = (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.InSession;

            // 1. Strict match query (Status AND DoctorStatuses)
            var strictModel = new DraleTecCore.Models.BookingSection.BookingSearchModel
            {
                Date = model.Date,
                Status = statuses,
                DoctorStatuses = doctorStatuses,
                DoctorId = model.DoctorId,
                BookingId = model.BookingId,
                Page = model.Page,
                RowsPerPage = model.RowsPerPage,
                ClinicRoomId = model.ClinicRoomId,
                ClinicBranchId = model.ClinicBranchId
            };

            // 2. Secondary match for "In Session": Status = [WaitingPatient] AND DoctorStatuses = [InSession]
            DraleTecCore.Models.BookingSection.BookingSearchModel? inSessionModel = null;
            // Runs only when both lists ask for it. For example, Status [WaitingPatient] with
            // DoctorStatuses [InSession, Finished] triggers it, but the extra query narrows each
            // side to exactly one status.
            if (statuses.Contains(waitingStatus) && doctorStatuses.Contains((int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.InSession))
            {
                inSessionModel = new DraleTecCore.Models.BookingSection.BookingSearchModel
                {
                    Date = model.Date,
                    Status = new List<int> { waitingStatus },
                    DoctorStatuses = new List<int> { inSessionStatus },
                    DoctorId = model.DoctorId,
                    BookingId = model.BookingId,
                    Page = model.Page,
                    RowsPerPage = model.RowsPerPage,
                    ClinicRoomId = model.ClinicRoomId,
                    ClinicBranchId = model.ClinicBranchId
                };
            }

            // 3. Secondary match for "Waiting Payment": Status = [WaitingPayment] AND DoctorStatuses within the allowed set
            DraleTecCore.Models.BookingSection.BookingSearchModel? waitingModel = null;
            // Triggered by WaitingPayment in Status alone; DoctorStatuses is not checked for this
            // branch.
            if (statuses.Contains((int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.WaitingPayment))
            {
                // The intersect below keeps only requested doctor statuses found in this set, in
                // the requested order. Requested [InSession, WaitingPatient] gives [InSession],
                // and with no overlap the list is empty.
                var allowedDoctorStatus = new List<int> {
                    (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.Initial,
                    (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.InSession,
                    (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.Serviced,
                    (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.Finished,
                    (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.WaitingPayment
                };
                waitingModel = new DraleTecCore.Models.BookingSection.BookingSearchModel
                {
                    Date = model.Date,
                    Status = new List<int> { (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.WaitingPayment },
                    DoctorStatuses = doctorStatuses.Intersect(allowedDoctorStatus).ToList(),
                    DoctorId = model.DoctorId,
                    BookingId = model.BookingId,
                    Page = model.Page,
                    RowsPerPage = model.RowsPerPage,
                    ClinicRoomId = model.ClinicRoomId,
                    ClinicBranchId = model.ClinicBranchId
                };
            }

            // Counting uses the unsorted filter query, since sorting cannot change the number of
            // rows.
            var buildAndCountAsync = async (DraleTecCore.Models.BookingSection.BookingSearchModel m) =>
            {
                var q = await BuildDoctorFilterQuery(m, clinicId);
                return await q.CountAsync();
            };

            // Sort flags are fetched for the clinic on every call, so up to three times in one
            // search.
            var buildAndSortAsync = async (DraleTecCore.Models.BookingSection.BookingSearchModel m) =>
            {
                var clinicCustomFlags = await GetClinicBookingSortFlags(clinicId);
                return await BuildSortedBookingQuery(await BuildDoctorFilterQuery(m, clinicId), clinicCustomFlags);
            };
            
            // Execute strict queries
            var bookingQuery = await buildAndSortAsync(strictModel);
            // Page is zero-based in this arithmetic: Page 2 with RowsPerPage 20 skips 40 rows and
            // takes rows 41 to 60. ToList runs the query synchronously.
            var bookings = bookingQuery.Skip(model.Page * model.RowsPerPage).Take(model.RowsPerPage).ToList();
            // Counts only the strict query. Rows added from the secondary queries are not
            // included, so a page can hold more than RowsPerPage bookings.
            var totalCount = await buildAndCountAsync(strictModel);

            // Execute secondary match queries
            List<DraleTecModel.BookingSection.Booking>? inSessionBookings = null;
            if (inSessionModel != null)
            {
                // Uses the same page window as the strict query, so each secondary query adds at
                // most RowsPerPage rows for the same page index.
                inSessionBookings = (await buildAndSortAsync(inSessionModel!)).Skip(inSessionModel!.Page * inSessionModel.RowsPerPage).Take(inSessionModel.RowsPerPage).ToList();
            }

            List<DraleTecModel.BookingSection.Booking>? waitingBookings = null;
            if (waitingModel != null)
            {
                waitingBookings = (await buildAndSortAsync(waitingModel!)).Skip(waitingModel!.Page * waitingModel.RowsPerPage).Take(waitingModel.RowsPerPage).ToList();
            }

            // Combine non-duplicate results (raw entities)
            var allRawBookings = new List<DraleTecModel.BookingSection.Booking>(bookings);

            // Strict results come first, then in-session extras, then waiting-payment extras, and
            // a booking already present keeps its earlier position. For example, strict [3, 7]
            // plus in-session [7, 9] gives [3, 7, 9].
            if (inSessionBookings != null)
            {
                foreach (var b in inSessionBookings)
                {
                    // A linear scan per candidate, compared against every booking already added,
                    // including those from the strict page.
                    if (!allRawBookings.Any(x => x.BookingId == b.BookingId)) allRawBookings.Add(b);
                }
            }

            if (waitingBookings != null)
            {
                foreach (var b in waitingBookings)
                {
                    if (!allRawBookings.Any(x => x.BookingId == b.BookingId)) allRawBookings.Add(b);
                }
            }

            // Fetch booking IDs that already have a BookingAction
            var allBookingIds = allRawBookings.Select(b => b.BookingId).Distinct().ToList();
            // An empty id list skips the database round trip. Otherwise one query returns the
            // distinct booking ids present in BookingAction, kept in a HashSet for quick lookup
            // during mapping.
            var actionedBookingIds = allBookingIds.Count == 0
                ? new HashSet<int>()
                : (await this.db.Set<DraleTecModel.BookingSection.BookingAction>()
                    .Where(x => allBookingIds.Contains(x.BookingId))
                    .Select(x => x.BookingId)
                    .Distinct()
                    .ToListAsync()).ToHashSet();

            // Map raw bookings to view models, preserving the actioned flag.
            var viewBookings = allRawBookings
                .Select(b => new BookingViewModel(b, actionedBookingIds.Contains(b.BookingId)))
                .ToList();

            // Attach existing booking status logs to the mapped view models
            var bookingIds = allRawBookings.Select(b => b.BookingId).Distinct().ToList();
            // Stays empty when there are no bookings, so the loop below attaches nothing.
            List<DraleTecCore.Models.BookingSection.BookingStatusLogViewModel> logsList = new();

            if (bookingIds.Any())
            {
                // A null LogId becomes 0, which the merge below treats as not yet set.
                logsList = await this.db.Set<DraleTecModel.BookingSection.BookingStatusLog>()
                    .Where(l => bookingIds.Contains(l.BookingId))
                    .Select(l => new DraleTecCore.Models.BookingSection.BookingStatusLogViewModel {
                        BookingId = l.BookingId,
                        LogType = l.LogType,
                        LogId = l.LogId ?? 0
                    }).ToListAsync();
            }

            // Apply log to the mapped view models
            foreach (var vb in viewBookings)
            {
                // A view model without a BookingId cannot be matched to any log.
                if (vb.BookingId == null) continue;
                // Only the first matching log per booking is used, in the order the query returned
                // them; other logs for the same booking are not attached.
                var log = logsList.FirstOrDefault(l => l.BookingId == vb.BookingId);
                if (log != null)
                {
                    // Ensure the BookingStatusLogList exists
                    if (vb.BookingStatusLogList == null) vb.BookingStatusLogList = new List<DraleTecCore.Models.BookingSection.BookingStatusLogViewModel>();
                    // A log of the same type already on the view model is not duplicated. If its
                    // LogId is 0 it takes the fetched one instead, so an existing 0 and a fetched
                    // 15 gives 15.
                    var existingLog = vb.BookingStatusLogList.FirstOrDefault(x => x.BookingId == vb.BookingId && x.LogType == log.LogType);
                    if (existingLog == null) vb.BookingStatusLogList.Add(log);
                    else if (existingLog.LogId == 0) { existingLog.LogId = log.LogId; }
                }
            }

            // Computed before pagination so the key sets reflect the full filter:
            //   1. "In-Session Important" — bookings that are both in session and waiting.
            //   2. "Waiting Important" — bookings that are both waiting and waiting for payment.
            var baseQuery = await buildSearchQueryAsync(model, clinicId);

            // Built from the original model, with DoctorId already overwritten and no Skip or
            // Take, so both id sets cover every matching booking. Here Status may still be null,
            // unlike in strictModel.
            var inSessionImportantIds = new HashSet<int>();
            // A null Status runs this block, but an empty list does not, because Contains on it
            // returns false.
            if (model.Status == null || model.Status.Contains((int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.InSession))
            {
                // Each id lookup here is a separate database query over baseQuery.
                var inSessionIds = await baseQuery
                    .Where(x => x.DoctorStatus == (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.InSession)
                    .Select(x => x.BookingId)
                    .ToListAsync();
                var inSessionSet = inSessionIds.ToHashSet();

                // Waiting here means Initial status, whatever the doctor status.
                var waitingIds = await baseQuery
                    .Where(x => x.BookingStatusId == (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.Initial)
                    .Select(x => x.BookingId)
                    .ToListAsync();
                var waitingSet = waitingIds.ToHashSet();

                // Important means the doctor is in session while the booking status is still
                // Initial. A booking with DoctorStatus InSession and BookingStatusId Initial is
                // included; one with InSession and WaitingPatient is not.
                inSessionImportantIds = inSessionSet.Intersect(waitingSet).ToHashSet();
            }

            var waitingImportantIds = new HashSet<int>();
            var statusFilter = model.Status;
            var docStatusFilter = model.DoctorStatuses ?? new List<int>();
            // Unlike the block above, a null Status turns this check off.
            bool waitingFilter = statusFilter != null && statusFilter.Contains((int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.Initial);
            // WaitingPayment may come from either list. For example, Status [Initial] with
            // DoctorStatuses [WaitingPayment] enables the block below.
            bool waitingPaymentFilter = (statusFilter != null && statusFilter.Contains((int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.WaitingPayment))
                || docStatusFilter.Contains((int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.WaitingPayment);
            if (waitingFilter && waitingPaymentFilter)
            {
                // The same Initial-status query as in the block above, run again if both blocks
                // execute.
                var waitingIds = await baseQuery
                    .Where(x => x.BookingStatusId == (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.Initial)
                    .Select(x => x.BookingId)
                    .ToListAsync();
                var waitingSet = waitingIds.ToHashSet();

                var waitingPaymentIds = await baseQuery
                    .Where(x => x.DoctorStatus == (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.WaitingPayment)
                    .Select(x => x.BookingId)
                    .ToListAsync();
                var waitingPaymentSet = waitingPaymentIds.ToHashSet();

                // Keeps bookings still at Initial status whose doctor status is already
                // WaitingPayment.
                waitingImportantIds = waitingSet.Intersect(waitingPaymentSet).ToHashSet();
            }

            // The id sets are returned separately; the page's view models are not marked with them
            // here.
            return new SearchResponseViewModel(viewBookings, totalCount, inSessionImportantIds, waitingImportantIds);
        }
    }
}
