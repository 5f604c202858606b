/*
 * Builds and runs clinic-scoped booking queries with EF Core. There is one insert path, and
 * several search and report paths that each return a total count plus a page of anonymous rows.
 * Insert stages a booking, its operation links and a first status log, then writes them all with a
 * single SaveChangesAsync. Search, StatusDurationReport and DoneWithoutOperationReport share one
 * filter chain: they overwrite the model's date bounds and patient name in place, restrict to the
 * clinic, call ApplyDoctorAndRoomFilters, then add name, patient/phone, branch, status and date
 * conditions. Each counts the whole filtered query before Skip/Take, so Total ignores paging, and
 * user-name lookups that throw fall back to an empty dictionary.
 */
using DraleTecModel;
using DraleTecCore.Models.BookingSection;
using DraleTecCore.Models;
using DraleTecCore.Enums;
using DraleTecModel.BookingSection;
using Microsoft.EntityFrameworkCore;
using DraleTecCore.Helpers;
using System.Linq.Expressions;
using Chronicle.Services;
using Microsoft.AspNetCore.Http;
using BookingStatusEnum = DraleTecCore.Enums.BookingEnum.BookingStatusEnum;

namespace BeldaRex.BookingSection;

public partial class BookingCommonHelper : BaseCommonHelper, IBookingCommonHelper
{

    /// <summary>
    /// Hands every dependency to BaseCommonHelper; this constructor stores nothing itself, and the
    /// db context used by the methods below is the one passed to the base.
    /// </summary>
    public BookingCommonHelper(DraleTecContext db
        , IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger
        , IHttpContextAccessor httpContextAccessor)
        : base(db, externalLogService, errorLogger, httpContextAccessor)
    {
    }

    /// <summary>
    /// Returns the same booking instance after SaveChangesAsync, so database-generated keys are
    /// filled in on it. Nothing reaches the database until the final save; EF Core runs that save
    /// in one transaction by default, so the booking, its operation rows and the log are written or
    /// rejected together.
    /// </summary>
    public async Task<Booking> Insert(Booking booking, List<int> operationList, int clinicId, UserTypeEnum userType, string userId)
    {
        // This stored value is what Search and the reports compare against, after passing the
        // user's search text through the same SearchName call.
        booking.SearchPatientName = SearchName(booking.PatientName);
        // The object returned by Set4C replaces the local reference. CreatedByType is assigned
        // after this call, so the userType passed in is the value that gets saved.
        booking = await Set4C(booking, clinicId, userId);
        booking.CreatedByType = userType;

        // Adds one BookingOperation per list entry, in list order. Duplicate ids produce duplicate
        // rows, and an empty list adds no operations.
        foreach (var id in operationList)
        {
            // The Booking navigation ties the child to the still-unsaved booking, so EF Core fills
            // the real BookingId from the generated key at save time. The BookingId copied here
            // can still be the pre-insert value.
            booking.BookingOperation.Add(new BookingOperation()
            {
                BookingId = booking.BookingId,
                OperationId = id,
                Booking = booking
            });
        }

        // Records the booking's current status as its first log row. StatusDurationReport later
        // reads these logs in CreatedDate order, so every booking starts with a log entry it can
        // measure from.
        BookingStatusLog statusLog = new BookingStatusLog()
        {
            BookingId = booking.BookingId,
            BookingStatusId = booking.BookingStatusId,
            Booking = booking,
            CreatedByType = userType
        };

        statusLog = await Set4C(statusLog, clinicId, userId);
        // Both entities are only tracked at this point; the single SaveChangesAsync below writes
        // the booking, its operations and the log.
        await db.Bookings.AddAsync(booking);
        await db.BookingStatusLogs.AddAsync(statusLog);
        await db.SaveChangesAsync();
        return booking;
    }

    /// <summary>
    /// Restricted DeskDoctor users pass a non-null <paramref name="restrictedDoctorId"/>, which takes
    /// precedence over whatever the client sent in model.DoctorId.
    /// </summary>
    public async Task<SearchResponseViewModel> Search(BookingSearchModel model, int clinicId, bool showUser = false, bool filterByClinicBranch = false, int? restrictedDoctorId = null)
    {
        // The model is rewritten in place, so callers see the changed values after the call. The
        // arguments ask for 00:00:00 on DateFrom and 23:59:59 on DateTo, which makes both whole
        // days part of the range.
        model.DateFrom = DateTimeHelper.ChangeTime(model.DateFrom, 0, 0, 0, 0);
        model.DateTo = DateTimeHelper.ChangeTime(model.DateTo, 23, 59, 59, 0);
        // The search text goes through the same SearchName used on insert so it lines up with
        // SearchPatientName. If the result is null or empty, the name filter below is skipped.
        model.PatientName = SearchName(model.PatientName);
        var query = db.Bookings
            .AsNoTracking()
            .Where(s => s.ClinicId == clinicId);

        // Doctor and room rules live in one helper so Search and both reports apply them
        // identically, including the restricted-doctor override.
        query = ApplyDoctorAndRoomFilters(query, model, restrictedDoctorId);

        if (!string.IsNullOrEmpty(model.PatientName))
        {
            // A booking matches if the text appears in its own stored name or phone, or in any
            // name field of the linked patient. Contains becomes a SQL LIKE with wildcards on both
            // sides, so a partial phone such as '555' matches any phone containing those digits.
            query = query
                .Where(s => (!string.IsNullOrEmpty(s.SearchPatientName) && s.SearchPatientName.Contains(model.PatientName))
                              || (s.Patient != null && s.Patient.SearchName.Contains(model.PatientName))
                              || (s.Patient != null && s.Patient.FirstName.Contains(model.PatientName))
                              || (s.Patient != null && !string.IsNullOrEmpty(s.Patient.SecondName) && s.Patient.SecondName.Contains(model.PatientName))
                              || (s.Patient != null && !string.IsNullOrEmpty(s.Patient.ThirdName) && s.Patient.ThirdName.Contains(model.PatientName))
                              || (s.Patient != null && s.Patient.FourthName.Contains(model.PatientName))
                              || (!string.IsNullOrEmpty(s.PatientPhone) && s.PatientPhone.Contains(model.PatientName)));
        }

        // With a PatientId, the phone list widens the match rather than narrowing it. Example:
        // PatientId 7 with phones [X] returns patient 7's bookings, plus any booking whose own
        // phone or whose patient's Mobile or Mobile2 equals X.
        if (model.PatientId != null)
        {
            var patientPhones = model.PatientPhoneList;
            if (patientPhones != null && patientPhones.Count > 0)
            {
                query = query.Where(s => s.PatientId == model.PatientId
                    || (!string.IsNullOrEmpty(s.PatientPhone) && patientPhones.Contains(s.PatientPhone))
                    || (s.Patient != null && s.Patient.Mobile != null && patientPhones.Contains(s.Patient.Mobile))
                    || (s.Patient != null && s.Patient.Mobile2 != null && patientPhones.Contains(s.Patient.Mobile2)));
            }
            else
            {
                query = query.Where(s => s.PatientId == model.PatientId);
            }
        }
        else
        {
            // Without a PatientId, a non-empty phone list is the only patient filter. A null or
            // empty list leaves the query unfiltered by patient.
            var phoneOnlyList = model.PatientPhoneList;
            if (phoneOnlyList != null && phoneOnlyList.Count > 0)
            {
                query = query.Where(s => (!string.IsNullOrEmpty(s.PatientPhone) && phoneOnlyList.Contains(s.PatientPhone))
                    || (s.Patient != null && s.Patient.Mobile != null && phoneOnlyList.Contains(s.Patient.Mobile))
                    || (s.Patient != null && s.Patient.Mobile2 != null && phoneOnlyList.Contains(s.Patient.Mobile2)));
            }
        }

        // An empty or null branch list, and likewise an empty or null status list, means no
        // restriction, not "match nothing".
        if (model.ClinicBranchList != null && model.ClinicBranchList.Count > 0)
            query = query.Where(s => model.ClinicBranchList.Contains(s.ClinicBranchId));

        if (model.BookingStatusList?.Count > 0)
            query = query.Where(s => model.BookingStatusList.Contains(s.BookingStatusId));

        // Both bounds are inclusive and each is skipped when null, so a one-sided range works.
        if (model.DateFrom.HasValue)
            query = query.Where(s => s.Date >= model.DateFrom);

        if (model.DateTo.HasValue)
            query = query.Where(s => s.Date <= model.DateTo);

        // Ordering is by StartTime alone. Total is counted on the full filtered query, before any
        // paging.
        query = query.OrderBy(s => s.StartTime);
        var total = await query.CountAsync();
        var userDict = new Dictionary<string, (string Name, UserTypeEnum Type)>();
        // GetUserNamesAsync receives the unpaged query. Any exception there is swallowed, so the
        // search still returns rows, just with an empty user lookup.
        if (showUser)
        {
            try
            {
                userDict = await GetUserNamesAsync(query);
            }
            catch
            {
                userDict = new();
            }
        }

        // Skip/Take come after the count, so Total reports all matches while Data holds at most
        // model.Take rows.
        var pagedQuery = query.Skip(model.Skip).Take(model.Take);
        var response = await ProjectBookingSearchRows(pagedQuery, showUser, userDict);
        return new SearchResponseViewModel
        {
            Total = total,
            Data = response
        };
    }

    /// <summary>
    /// Fetches an explicit set of bookings in one clinic. Every filter field on model is ignored;
    /// only its Skip and Take are used.
    /// </summary>
    public async Task<SearchResponseViewModel> SearchByIds(List<int> bookingIds, BookingSearchModel model, int clinicId, bool showUser = false)
    {
        // Null or empty input returns an empty page without querying the database.
        if (bookingIds == null || bookingIds.Count == 0)
        {
            return new SearchResponseViewModel { Total = 0, Data = Array.Empty<object>() };
        }

        // Non-positive ids are dropped and duplicates removed, so [0, 5, 5, -1] becomes [5]. If
        // nothing survives, the same empty result is returned.
        var distinctIds = bookingIds.Where(id => id > 0).Distinct().ToList();
        if (distinctIds.Count == 0)
        {
            return new SearchResponseViewModel { Total = 0, Data = Array.Empty<object>() };
        }

        // Ids belonging to other clinics are excluded by the ClinicId condition, so Total can be
        // lower than the number of ids passed.
        var query = db.Bookings
            .AsNoTracking()
            .Where(b => b.ClinicId == clinicId && distinctIds.Contains(b.BookingId))
            .OrderBy(b => b.StartTime);

        var total = await query.CountAsync();

        var userDict = new Dictionary<string, (string Name, UserTypeEnum Type)>();
        if (showUser)
        {
            // Same fallback as Search: a failed user lookup leaves the dictionary empty instead of
            // failing the call.
            try { userDict = await GetUserNamesAsync(query); }
            catch { userDict = new(); }
        }

        var pagedQuery = query.Skip(model.Skip).Take(model.Take);
        var response = await ProjectBookingSearchRows(pagedQuery, showUser, userDict);

        return new SearchResponseViewModel
        {
            Total = total,
            Data = response
        };
    }

    /// <summary>
    /// Retry without the extended fields if the first projection fails.
    /// </summary>
    private async Task<List<object>> ProjectBookingSearchRows(
        IQueryable<Booking> query,
        bool showUser,
        Dictionary<string, (string Name, UserTypeEnum Type)> userDict)
    {
        // The first attempt passes includeExtendedFields as true. Any exception from it, including
        // one from the database query, triggers one complete rerun with false. An exception in the
        // rerun propagates to the caller.
        try
        {
            return await ProjectBookingSearchRowsCore(query, showUser, userDict, true);
        }
        catch
        {
            return await ProjectBookingSearchRowsCore(query, showUser, userDict, false);
        }
    }

    /// <summary>
    /// Runs the projection in SQL, then reshapes the rows in memory. includeExtendedFields changes
    /// only the in-memory shape of OperationList items; the database query is identical either way.
    /// </summary>
    private async Task<List<object>> ProjectBookingSearchRowsCore(
        IQueryable<Booking> query,
        bool showUser,
        Dictionary<string, (string Name, UserTypeEnum Type)> userDict,
        bool includeExtendedFields)
    {

        // Patient and ClinicRoom become null when the booking has none. Doctor, BookingStatus and
        // ClinicBranch are read without a null check. Each operation's IsExist is true exactly
        // when it has an OperationRecordId.
        var response = await query.Select(b => new
        {
            b.BookingId,
            b.Code,
            b.Date,
            b.StartTime,
            b.EndTime,
            b.IsTime,
            b.ReservationNumber,
            Doctor = new { b.Doctor.DoctorId, b.Doctor.Name, b.Doctor.Code },
            Patient = b.Patient == null ? null : new
            {
                b.Patient.PatientId,
                b.Patient.Code,
                PatientName = b.Patient.FullName,
                b.Patient.Mobile,
                b.Patient.FirstName,
                b.Patient.SecondName
            },
            b.PatientName,
            b.PatientPhone,
            BookingStatus = new { b.BookingStatusId, b.BookingStatus.Color, b.BookingStatus.NameEn, b.BookingStatus.NameAr, b.BookingStatus.Icon },
            ClinicRoom = b.ClinicRoom == null ? null : new { b.ClinicRoom.ClinicRoomId, b.ClinicRoom.Name },
            ClinicBranch = new { b.ClinicBranchId, b.ClinicBranch.Name },
            OperationList = b.BookingOperation.Select(m => new
            {
                m.OperationId,
                m.Operation.Name,
                m.OperationRecordId,
                m.BookingOperationId,
                IsExist = (m.OperationRecordId != null)
            }),
            OperationNotExistList = b.BookingOperation
                .Where(m => m.OperationRecordId == null)
                .Select(m => new
                {
                    m.OperationId,
                    m.Operation.Name,
                    m.BookingOperationId
                })
        }).ToListAsync();

        IEnumerable<object> mapped;

        if (includeExtendedFields)
        {
            // In this shape, each operation item carries five fields: operation id, name, record
            // id, booking-operation id and IsExist.
            mapped = response.Select(b => (object)new
            {
                b.BookingId,
                b.Code,
                b.Date,
                b.StartTime,
                b.EndTime,
                b.IsTime,
                b.ReservationNumber,
                b.Doctor,
                b.Patient,
                b.PatientName,
                b.PatientPhone,
                b.BookingStatus,
                b.ClinicRoom,
                b.ClinicBranch,
                OperationList = b.OperationList.Select(m => (object)new
                {
                    m.OperationId,
                    m.Name,
                    m.OperationRecordId,
                    m.BookingOperationId,
                    m.IsExist
                })
            }).ToList();
        }
        else
        {
            // In this shape, each operation item also carries OperationDurationInMinutes and
            // NumberOfSessions as null, and OperationType fixed to "OneTime".
            mapped = response.Select(b => (object)new
            {
                b.BookingId,
                b.Code,
                b.Date,
                b.StartTime,
                b.EndTime,
                b.IsTime,
                b.ReservationNumber,
                b.Doctor,
                b.Patient,
                b.PatientName,
                b.PatientPhone,
                b.BookingStatus,
                b.ClinicRoom,
                b.ClinicBranch,
                OperationList = b.OperationList.Select(m => (object)new
                {
                    m.OperationId,
                    m.Name,
                    m.OperationRecordId,
                    m.BookingOperationId,
                    m.IsExist,
                    OperationDurationInMinutes = (object?)null,
                    OperationType = "OneTime",
                    NumberOfSessions = (int?)null
                })
            }).ToList();
        }

        // Anonymous types cannot gain a property, so each row is rebuilt with the extra user field
        // added.
        if (showUser)
        {
            var mappedWithUsers = mapped.Select(item =>
            {
                // dynamic is used only to hand BookingId to MapUser; every other value is copied
                // by reflection. Each property name read here exists in both shapes above.
                // Renaming one there without renaming it here makes GetProperty return null, and
                // the null-forgiving access then throws.
                var val = (dynamic)item;
                var user = MapUser(userDict, val.BookingId);
                return (object)new
                {
                    BookingId = item.GetType().GetProperty("BookingId")!.GetValue(item),
                    Code = item.GetType().GetProperty("Code")!.GetValue(item),
                    Date = item.GetType().GetProperty("Date")!.GetValue(item),
                    StartTime = item.GetType().GetProperty("StartTime")!.GetValue(item),
                    EndTime = item.GetType().GetProperty("EndTime")!.GetValue(item),
                    IsTime = item.GetType().GetProperty("IsTime")!.GetValue(item),
                    ReservationNumber = item.GetType().GetProperty("ReservationNumber")!.GetValue(item),
                    Doctor = item.GetType().GetProperty("Doctor")!.GetValue(item),
                    Patient = item.GetType().GetProperty("Patient")!.GetValue(item),
                    PatientName = item.GetType().GetProperty("PatientName")!.GetValue(item),
                    PatientPhone = item.GetType().GetProperty("PatientPhone")!.GetValue(item),
                    BookingStatus = item.GetType().GetProperty("BookingStatus")!.GetValue(item),
                    ClinicRoom = item.GetType().GetProperty("ClinicRoom")!.GetValue(item),
                    ClinicBranch = item.GetType().GetProperty("ClinicBranch")!.GetValue(item),
                    OperationList = item.GetType().GetProperty("OperationList")!.GetValue(item),
                    user
                };
            });
            // The Select above is lazy; ToList runs the reflection copy once per row before
            // returning.
            return mappedWithUsers.ToList();
        }

        return mapped.ToList();
    }

    /// <summary>
    /// Filters exactly like Search, but has no showUser option, and each row gains two durations
    /// derived from the booking's status log history.
    /// </summary>
    public async Task<SearchResponseViewModel> StatusDurationReport(BookingSearchModel model, int clinicId, int? restrictedDoctorId = null)
    {
        model.DateFrom = DateTimeHelper.ChangeTime(model.DateFrom, 0, 0, 0, 0);
        model.DateTo = DateTimeHelper.ChangeTime(model.DateTo, 23, 59, 59, 0);
        model.PatientName = SearchName(model.PatientName);

        var query = db.Bookings
            .AsNoTracking()
            .Where(s => s.ClinicId == clinicId);

        query = ApplyDoctorAndRoomFilters(query, model, restrictedDoctorId);

        if (!string.IsNullOrEmpty(model.PatientName))
        {
            query = query.Where(s =>
                (!string.IsNullOrEmpty(s.SearchPatientName) && s.SearchPatientName.Contains(model.PatientName))
                || (s.Patient != null && s.Patient.SearchName.Contains(model.PatientName))
                || (s.Patient != null && s.Patient.FirstName.Contains(model.PatientName))
                || (s.Patient != null && !string.IsNullOrEmpty(s.Patient.SecondName) && s.Patient.SecondName.Contains(model.PatientName))
                || (s.Patient != null && !string.IsNullOrEmpty(s.Patient.ThirdName) && s.Patient.ThirdName.Contains(model.PatientName))
                || (s.Patient != null && s.Patient.FourthName.Contains(model.PatientName))
                || (!string.IsNullOrEmpty(s.PatientPhone) && s.PatientPhone.Contains(model.PatientName)));
        }

        if (model.PatientId != null)
        {
            var patientPhones = model.PatientPhoneList;
            if (patientPhones != null && patientPhones.Count > 0)
            {
                query = query.Where(s => s.PatientId == model.PatientId
                    || (!string.IsNullOrEmpty(s.PatientPhone) && patientPhones.Contains(s.PatientPhone))
                    || (s.Patient != null && s.Patient.Mobile != null && patientPhones.Contains(s.Patient.Mobile))
                    || (s.Patient != null && s.Patient.Mobile2 != null && patientPhones.Contains(s.Patient.Mobile2)));
            }
            else
            {
                query = query.Where(s => s.PatientId == model.PatientId);
            }
        }
        else
        {
            var phoneOnlyList = model.PatientPhoneList;
            if (phoneOnlyList != null && phoneOnlyList.Count > 0)
            {
                query = query.Where(s => (!string.IsNullOrEmpty(s.PatientPhone) && phoneOnlyList.Contains(s.PatientPhone))
                    || (s.Patient != null && s.Patient.Mobile != null && phoneOnlyList.Contains(s.Patient.Mobile))
                    || (s.Patient != null && s.Patient.Mobile2 != null && phoneOnlyList.Contains(s.Patient.Mobile2)));
            }
        }

        if (model.ClinicBranchList != null && model.ClinicBranchList.Count > 0)
            query = query.Where(s => model.ClinicBranchList.Contains(s.ClinicBranchId));

        if (model.BookingStatusList?.Count > 0)
            query = query.Where(s => model.BookingStatusList.Contains(s.BookingStatusId));

        if (model.DateFrom.HasValue)
            query = query.Where(s => s.Date >= model.DateFrom);

        if (model.DateTo.HasValue)
            query = query.Where(s => s.Date <= model.DateTo);

        // As in Search, Total is counted before paging and order is by StartTime only.
        query = query.OrderBy(s => s.StartTime);
        var total = await query.CountAsync();

        // Logs is a correlated subquery per booking, sorted oldest first by CreatedDate; that
        // order is what the duration helper receives. Skip/Take apply to this projection, after
        // the count.
        var rows = await query
            .Select(b => new
            {
                b.BookingId,
                b.Code,
                b.Date,
                b.StartTime,
                b.EndTime,
                b.BookingStatusId,
                Doctor = new { b.Doctor.DoctorId, b.Doctor.Name, b.Doctor.Code },
                Patient = b.Patient == null ? null : new { b.Patient.PatientId, b.Patient.Code, PatientName = b.Patient.FullName, b.Patient.Mobile },
                b.PatientName,
                b.PatientPhone,
                BookingStatus = new { b.BookingStatusId, b.BookingStatus.Color, b.BookingStatus.NameEn, b.BookingStatus.NameAr, b.BookingStatus.Icon },
                ClinicRoom = b.ClinicRoom == null ? null : new { b.ClinicRoom.ClinicRoomId, b.ClinicRoom.Name },
                OperationList = b.BookingOperation.Select(m => new { m.Operation.Name }),
                Logs = db.BookingStatusLogs
                    .Where(l => l.BookingId == b.BookingId)
                    .OrderBy(l => l.CreatedDate)
                    .Select(l => new { l.BookingStatusId, l.CreatedDate })
                    .ToList()
            })
            .Skip(model.Skip)
            .Take(model.Take)
            .ToListAsync();

        var data = rows.Select(b =>
        {
            // Logs are turned into (status id, created date) tuples. Calculate receives them
            // together with the booking's current status and null. Its two results become
            // StatusInRoomTime and StatusSittingTime, in that order.
            var logs = b.Logs.Select(l => (l.BookingStatusId, l.CreatedDate));
            var (waitingMinutes, inSessionMinutes) = BookingStatusDurationHelper.Calculate(b.BookingStatusId, logs, null);

            return (object)new
            {
                b.BookingId,
                b.Code,
                b.Date,
                b.StartTime,
                b.EndTime,
                b.Doctor,
                b.Patient,
                b.PatientName,
                b.PatientPhone,
                b.BookingStatus,
                b.ClinicRoom,
                b.OperationList,
                StatusInRoomTime = waitingMinutes,
                StatusSittingTime = inSessionMinutes
            };
        }).ToList();

        return new SearchResponseViewModel
        {
            Total = total,
            Data = data
        };
    }

    /// <summary>
    /// Lists only Done bookings, paired with their operations that have no OperationRecordId.
    /// Unlike Search, there is no status-list filter here.
    /// </summary>
    public async Task<SearchResponseViewModel> DoneWithoutOperationReport(BookingSearchModel model, int clinicId, int? restrictedDoctorId = null)
    {
        model.DateFrom = DateTimeHelper.ChangeTime(model.DateFrom, 0, 0, 0, 0);
        model.DateTo = DateTimeHelper.ChangeTime(model.DateTo, 23, 59, 59, 0);
        model.PatientName = SearchName(model.PatientName);

        // Only Done bookings are considered. A Done booking whose operations all have records
        // still appears, with an empty OperationNotExistList.
        var query = db.Bookings
            .AsNoTracking()
            .Where(s => s.ClinicId == clinicId)
            .Where(s => s.BookingStatusId == (int)BookingStatusEnum.Done);

        query = ApplyDoctorAndRoomFilters(query, model, restrictedDoctorId);

        if (!string.IsNullOrEmpty(model.PatientName))
        {
            query = query.Where(s =>
                (!string.IsNullOrEmpty(s.SearchPatientName) && s.SearchPatientName.Contains(model.PatientName))
                || (s.Patient != null && s.Patient.SearchName.Contains(model.PatientName))
                || (s.Patient != null && s.Patient.FirstName.Contains(model.PatientName))
                || (s.Patient != null && !string.IsNullOrEmpty(s.Patient.SecondName) && s.Patient.SecondName.Contains(model.PatientName))
                || (s.Patient != null && !string.IsNullOrEmpty(s.Patient.ThirdName) && s.Patient.ThirdName.Contains(model.PatientName))
                || (s.Patient != null && s.Patient.FourthName.Contains(model.PatientName))
                || (!string.IsNullOrEmpty(s.PatientPhone) && s.PatientPhone.Contains(model.PatientName)));
        }

        if (model.PatientId != null)
        {
            var patientPhones = model.PatientPhoneList;
            if (patientPhones != null && patientPhones.Count > 0)
            {
                query = query.Where(s => s.PatientId == model.PatientId
                    || (!string.IsNullOrEmpty(s.PatientPhone) && patientPhones.Contains(s.PatientPhone))
                    || (s.Patient != null && s.Patient.Mobile != null && patientPhones.Contains(s.Patient.Mobile))
                    || (s.Patient != null && s.Patient.Mobile2 != null && patientPhones.Contains(s.Patient.Mobile2)));
            }
            else
            {
                query = query.Where(s => s.PatientId == model.PatientId);
            }
        }
        else
        {
            var phoneOnlyList = model.PatientPhoneList;
            if (phoneOnlyList != null && phoneOnlyList.Count > 0)
            {
                query = query.Where(s => (!string.IsNullOrEmpty(s.PatientPhone) && phoneOnlyList.Contains(s.PatientPhone))
                    || (s.Patient != null && s.Patient.Mobile != null && phoneOnlyList.Contains(s.Patient.Mobile))
                    || (s.Patient != null && s.Patient.Mobile2 != null && phoneOnlyList.Contains(s.Patient.Mobile2)));
            }
        }

        if (model.ClinicBranchList != null && model.ClinicBranchList.Count > 0)
            query = query.Where(s => model.ClinicBranchList.Contains(s.ClinicBranchId));

        if (model.DateFrom.HasValue)
            query = query.Where(s => s.Date >= model.DateFrom);

        if (model.DateTo.HasValue)
            query = query.Where(s => s.Date <= model.DateTo);

        query = query.Include(b => b.BookingOperation);
        // Ordered before Skip/Take so pages are stable.
        query = query.OrderBy(s => s.StartTime).ThenBy(s => s.BookingId);

        var total = await query.CountAsync();

        var userDict = new Dictionary<string, (string Name, UserTypeEnum Type)>();
        // User names are always looked up here, unlike Search where showUser decides. A failure
        // leaves an empty dictionary, and MapUser still receives it for every row.
        try
        {
            userDict = await GetUserNamesAsync(query);
        }
        catch
        {
            userDict = new();
        }

        // Doctor, status and branch are not projected. Each row carries only the patient, room and
        // the operations still lacking a record.
        var rows = await query
            .Select(b => new
            {
                b.BookingId,
                b.Code,
                b.Date,
                b.StartTime,
                b.EndTime,
                b.IsTime,
                b.ReservationNumber,
                Patient = b.Patient == null ? null : new
                {
                    b.Patient.PatientId,
                    b.Patient.Code,
                    PatientName = b.Patient.FullName,
                    b.Patient.Mobile
                },
                b.PatientName,
                b.PatientPhone,
                ClinicRoom = b.ClinicRoom == null ? null : new { b.ClinicRoom.ClinicRoomId, b.ClinicRoom.Name },
                OperationNotExistList = b.BookingOperation
                    .Where(m => m.OperationRecordId == null)
                    .Select(m => new { m.OperationId, m.Operation.Name, m.BookingOperationId })
            })
            .Skip(model.Skip)
            .Take(model.Take)
            .ToListAsync();

        // User is resolved per row from the lookup built over the whole unpaged query.
        var data = rows.Select(b => (object)new
        {
            b.BookingId,
            b.Code,
            b.Date,
            b.StartTime,
            b.EndTime,
            b.IsTime,
            b.ReservationNumber,
            b.Patient,
            b.PatientName,
            b.PatientPhone,
            b.ClinicRoom,
            b.OperationNotExistList,
            User = MapUser(userDict, b.BookingId)
        }).ToList();

        return new SearchResponseViewModel
        {
            Total = total,
            Data = data
        };
    }

    /// <summary>
    /// Decides how doctor and room filters combine. A restricted doctor is combined with rooms by
    /// AND, while a client-chosen doctor is combined with rooms by OR.
    /// </summary>
    private static IQueryable<Booking> ApplyDoctorAndRoomFilters(
        IQueryable<Booking> query,
        BookingSearchModel model,
        int? restrictedDoctorId)
    {
        // A null or empty room list counts as no room filter.
        var roomFilterActive = model.ClinicRoomList != null && model.ClinicRoomList.Count > 0;

        // On the restricted path, model.DoctorId is ignored and rooms can only narrow the result.
        // Example: restricted doctor 4 with rooms [2, 3] returns only doctor 4's bookings in room
        // 2 or 3; that doctor's bookings with no room are dropped.
        if (restrictedDoctorId != null)
        {
            var restrictedId = restrictedDoctorId.Value;
            query = query.Where(s => s.DoctorId == restrictedId);
            if (roomFilterActive)
            {
                var restrictedRoomIds = model.ClinicRoomList!;
                query = query.Where(s => s.ClinicRoomId != null && restrictedRoomIds.Contains(s.ClinicRoomId.Value));
            }
            return query;
        }

        var doctorId = model.DoctorId;

        // A client-chosen doctor plus rooms widens the result. Example: DoctorId 4 with rooms [2,
        // 3] returns every booking of doctor 4 in any room, plus any other doctor's bookings in
        // room 2 or 3.
        if (doctorId != null && roomFilterActive)
        {
            var effectiveDoctorId = doctorId.Value;
            var roomIds = model.ClinicRoomList!;
            return query.Where(s =>
                s.DoctorId == effectiveDoctorId ||
                (s.ClinicRoomId != null && roomIds.Contains(s.ClinicRoomId.Value)));
        }

        if (doctorId != null)
        {
            return query.Where(s => s.DoctorId == doctorId.Value);
        }

        // With rooms only, bookings that have no ClinicRoomId never match.
        if (roomFilterActive)
        {
            return query.Where(s => s.ClinicRoomId != null && model.ClinicRoomList!.Contains(s.ClinicRoomId.Value));
        }

        // With no doctor and no rooms, the query is returned unchanged.
        return query;
    }

}
