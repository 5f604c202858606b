/*
 * Runs a paged search over one clinic's bookings, keeping only bookings that are now waiting for
 * the patient or in session, or whose status log ever recorded either status, and returns each one
 * with its waiting and serving minutes. GetBookings narrows a single IQueryable in steps: clinic,
 * doctor and room filters, free-text name or phone, patient, branches, statuses, date range, then
 * the queue-status filter and ordering. That same query is counted, loaded in full on page 1 to
 * sum durations over every match, and finally paged and projected. Both per-row and total minutes
 * come from BookingStatusDurationHelper.Calculate, given the current status and the log rows. Any
 * exception is logged together with the search model, and null is returned.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using DraleTecModel;
using System.Linq.Expressions;
using DraleTecModel.BookingSection;
using DraleTecCore.Helpers;
using DraleTecCore.Models;
using DraleTecCore.Models.BookingSection;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Newtonsoft.Json.Linq;
using DraleTecModel.MedicalStaffSection;
using DraleTecModel.PatientSection;
using DraleTecCore.Models.PatientSection;
using Microsoft.EntityFrameworkCore;

namespace BeldaRex.BookingSection
{
    public partial class BookingCommonHelper : BaseCommonHelper, IBookingCommonHelper
    {
        /// <summary>
        /// restrictedDoctorId is passed on to ApplyDoctorAndRoomFilters along with the model. The
        /// result carries the total match count, the current page rows and, on page 1 only,
        /// queue-wide minute totals.
        /// </summary>
        public async Task<SearchResponseViewModel> GetBookings(int clinicId, BookingSearchModel model, int? restrictedDoctorId)
        {
            try
            {
                // DateFrom and DateTo are rewritten through ChangeTime with the time arguments
                // 0,0,0,0 and 23,59,59,0 before any filter reads them. The range checks further
                // down compare against these rewritten values.
                model.DateFrom = DateTimeHelper.ChangeTime(model.DateFrom, 0, 0, 0, 0);
                model.DateTo = DateTimeHelper.ChangeTime(model.DateTo, 23, 59, 59, 0);


                // The Contains checks below compare against the value returned by SearchName. If
                // it comes back null or empty, the text filter is skipped.
                model.PatientName = SearchName(model.PatientName);

                var bookingsQuery = db.Bookings.AsNoTracking().Where(s => s.ClinicId == clinicId);

                bookingsQuery = ApplyDoctorAndRoomFilters ( bookingsQuery, model, restrictedDoctorId);
                
                // A booking is kept if any of these fields contains the text. Because the
                // booking's own SearchPatientName and PatientPhone are checked too, a booking with
                // no linked patient can still match.
                if (!string.IsNullOrEmpty(model.PatientName))
                {
                    bookingsQuery = bookingsQuery.Where(s =>
                    (
                        (!string.IsNullOrEmpty(s.SearchPatientName) && s.SearchPatientName.Contains(model.PatientName))
                        ||
                        (s.Patient != null && s.Patient.SearchName.Contains(model.PatientName))
                        ||
                        (s.Patient != null && s.Patient.FirstName.Contains(model.PatientName))
                        ||
                        (s.Patient != null && !string.IsNullOrEmpty(s.Patient.SecondName) && s.Patient.SecondName.Contains(model.PatientName))
                        ||
                        (s.Patient != null && !string.IsNullOrEmpty(s.Patient.ThirdName) && s.Patient.ThirdName.Contains(model.PatientName))
                        ||
                        (s.Patient != null && s.Patient.FourthName.Contains(model.PatientName))
                        ||
                        (!string.IsNullOrEmpty(s.PatientPhone) && s.PatientPhone.Contains(model.PatientName))
                    )
                    );
                }

                if (model.PatientId != null)
                {
                    bookingsQuery = bookingsQuery.Where(s => s.PatientId == model.PatientId);
                }
                // A null or empty branch list applies no branch filter at all, rather than
                // excluding every booking.
                if (model.ClinicBranchList != null && model.ClinicBranchList.Count > 0)
                {
                    bookingsQuery = bookingsQuery.Where(s => model.ClinicBranchList.Contains(s.ClinicBranchId));
                }

                // The status list is handled the same way: null or empty means no status filter.
                if (model.BookingStatusList?.Count > 0)
                {
                    bookingsQuery = bookingsQuery.Where(s => model.BookingStatusList.Contains(s.BookingStatusId));
                }

                if (model.DateFrom != null)
                {
                    bookingsQuery = bookingsQuery.Where(s => s.Date >= model.DateFrom);
                }

                if (model.DateTo != null)
                {
                    bookingsQuery = bookingsQuery.Where(s => s.Date <= model.DateTo);
                }


                // Compared with BookingStatusId values, both for the booking's current status and
                // for its status log rows; the filter below and the duration calculation both
                // depend on them.
                var waitingStatus = (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.WaitingPatient;
                var inSessionStatus = (int)DraleTecCore.Enums.BookingEnum.BookingStatusEnum.InSession;

                // This filter is added after the caller's status filter, so both must hold. A
                // booking whose current status is something else still passes if any of its log
                // rows recorded waiting or in session.
                bookingsQuery = bookingsQuery.Where(b =>
                    b.BookingStatusId == waitingStatus ||
                    b.BookingStatusId == inSessionStatus ||
                    b.BookingStatusLog.Any(l =>
                        l.BookingStatusId == waitingStatus ||
                        l.BookingStatusId == inSessionStatus)
                );

                // Newest date first, then earliest start time within a day. The Skip and Take
                // below page through this order.
                bookingsQuery = bookingsQuery.OrderByDescending(s => s.Date).ThenBy(s => s.StartTime);

                // The count covers the whole filtered set before paging, so Total can exceed the
                // number of rows returned.
                var total = await bookingsQuery.CountAsync();

                long totalWaitingMinutes = 0, totalServingMinutes = 0;
                // On page 1 the current status and logs of every matching booking are loaded, not
                // just the current page, so the totals describe the whole filtered queue. On any
                // other page both totals stay 0 and Meta is null.
                if (model.Page == 1)
                {
                    var bookingLogs = await bookingsQuery
                    .Select(b => new
                    {
                        b.BookingStatusId,
                        Logs = b.BookingStatusLog
                            .Select(l => new
                            {
                                l.BookingStatusId,
                                l.CreatedDate
                            })
                            .ToList()
                    })
                    .ToListAsync();

                    // Loop (sync) and calculate in memory
                    foreach (var b in bookingLogs)
                    {
                        // Turns each log row into a (BookingStatusId, CreatedDate) tuple, the
                        // shape Calculate takes.
                        var logs = b.Logs.Select(l => (l.BookingStatusId, l.CreatedDate)); // convert to typed tuple

                        var (waitingMinutes, servingMinutes) = BookingStatusDurationHelper.Calculate(
                            currentStatus: b.BookingStatusId,
                            tuples: logs
                        );

                        // The sums are kept in long. For example, three bookings with 10, 0 and 25
                        // waiting minutes give a totalWaitingMinutes of 35.
                        totalWaitingMinutes += waitingMinutes;
                        totalServingMinutes += servingMinutes;
                    }
                }
                // Skip and Take come from the model, applied over the ordering set above. Logs are
                // included in the projection so each row's minutes can be worked out in memory.
                var data = await bookingsQuery
                .Skip(model.Skip)
                .Take(model.Take)
                .Select(b => new
                {
                    b.BookingId,
                    b.Code,
                    b.Date,
                    b.StartTime,
                    b.EndTime,
                    b.BookingStatusId,
                    Doctor = b.Doctor == null ? null : new
                    {
                        b.Doctor.DoctorId,
                        b.Doctor.Name,
                        b.Doctor.Code
                    },

                    Patient = b.Patient == null ? null : new
                    {
                        b.Patient.PatientId,
                        b.Patient.Code,
                        b.Patient.FullName,
                        b.Patient.Mobile
                    },

                    b.PatientName,
                    b.PatientPhone,

                    BookingStatus = b.BookingStatus == null ? null : new
                    {
                        b.BookingStatusId,
                        b.BookingStatus.Color,
                        b.BookingStatus.NameEn,
                        b.BookingStatus.NameAr,
                        b.BookingStatus.Icon
                    },
                    ClinicRoom = b.ClinicRoom == null ? null :
                    new
                    {
                        b.ClinicRoom.ClinicRoomId,
                        b.ClinicRoom.Name
                    },
                    OperationList = b.BookingOperation
                        .Where(m => m.Operation != null)
                        .Select(m => new
                        {
                            m.Operation.Name
                        }),
                    Logs = b.BookingStatusLog
                           .Select(l => new
                           {
                               l.BookingStatusId,
                               l.CreatedDate
                           })
                           .ToList()
                })
                .ToListAsync();

                // Runs in memory after ToListAsync. Each row uses the same Calculate call as the
                // page-1 totals, so a row's minutes equal what that booking adds to those totals.
                var resultData = data.Select(b =>
                {
                    // Convert logs to strongly-typed tuples
                    var logs = b.Logs
                        .Select(l => (l.BookingStatusId, l.CreatedDate))
                        ; // Convert to typed tuple


                    // Calculate waiting and serving durations
                    var (waitingMinutes, servingMinutes) = BookingStatusDurationHelper.Calculate(
                        currentStatus: b.BookingStatusId,
                        tuples: logs
                    );

                    // Return new object with calculated fields
                    return (object)new
                    {
                        // The projection is cast to object so the anonymous rows fit in a plain
                        // list for Data. Property names here are the keys the response carries.
                        bookingId = b.BookingId,
                        code = b.Code,
                        date = b.Date,
                        startTime = b.StartTime,
                        endTime = b.EndTime,
                        doctor = b.Doctor,
                        patient = b.Patient,
                        patientName = b.PatientName,
                        patientPhone = b.PatientPhone,
                        bookingStatus = b.BookingStatus,
                        clinicRoom = b.ClinicRoom,
                        operationList = b.OperationList,
                        waitingTimeMinutes = waitingMinutes,
                        servingTimeMinutes = servingMinutes
                    };
                })
                .ToList();


                // Meta is built only when Page is 1, matching the branch that computed the totals.
                var result = new SearchResponseViewModel
                {
                    Total = total,
                    Data = resultData,
                    Meta = model.Page == 1 ? new
                    {
                        totalQueueWaitingTimeMinutes = totalWaitingMinutes,
                        totalQueueServingTimeMinutes = totalServingMinutes,
                    } : null
                };

                return result;
            }
            catch (Exception ex)
            {
                // The search model is logged along with the exception. A null return marks a
                // failed search, which is distinct from an empty result set.
                await LogError(ex, model);
                return null;
            }
        }
    }
}
