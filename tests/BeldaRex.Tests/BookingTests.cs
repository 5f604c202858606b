/*
 * Tests BookingCommonHelper over real rows. Covered are insert, filtered and restricted search,
 * search by ids with creator and modifier names, the status-duration and done-without-operation
 * reports, the day board from GetAllForSearch, the GetBooking projection, GetBookings queue times,
 * listing by clinic, and patient booking-detail search. Each test builds its own Clinic on a fresh
 * id. Bookings go through H.Insert, so codes, search names and status logs are set by the helper
 * itself. Results are serialized to JArray, so assertions read the shape a caller receives.
 */
using BeldaRex.BookingSection;
using DraleTecCore.Enums;
using DraleTecCore.Models;
using DraleTecCore.Models.BookingSection;
using DraleTecModel;
using DraleTecModel.BookingSection;
using DraleTecModel.ClinicSection;
using DraleTecModel.ClinicUserSection;
using DraleTecModel.MedicalStaffSection;
using DraleTecModel.OperationSection;
using DraleTecModel.PatientSection;
using DraleTecModel.UserSection;
using DraleTecModel.ViewModels.BookingSection;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using S = DraleTecCore.Enums.BookingEnum.BookingStatusEnum;

namespace BeldaRex.Tests;

public class BookingTests(DatabaseFixture fixture) : IClassFixture<DatabaseFixture>
{
    /// <summary>
    /// Bookings default to 20:00 on this day, so date filters are seen matching by calendar day
    /// rather than by time.
    /// </summary>
    static readonly DateTime Day = new(2025, 6, 1);

    // Two branches with a room each, two doctors, a patient, two operations.
    sealed class Clinic
    {
        /// <summary>
        /// H shares Db, so entities returned by Book stay tracked; a test can edit them and call
        /// Db.SaveChanges.
        /// </summary>
        public int Id; public DraleTecContext Db; public BookingCommonHelper H; public ClinicBranch Br, Br2;
        public ClinicRoom R1, R2; public Doctor D1, D2; public Patient P; public Operation Op1, Op2;

        /// <summary>
        /// Every booking goes to branch Br, takes its ReservationNumber from the hour, and sends an
        /// empty operation list when none is given.
        /// </summary>
        public Task<Booking> Book(Doctor d, int hour, string name = null, string phone = null, Patient p = null, ClinicRoom room = null,
            S status = S.Initial, S? doctorStatus = null, DateTime? date = null, UserTypeEnum by = UserTypeEnum.ClinicUser, string user = "u", int[] ops = null)
            => H.Insert(new Booking
            {
                Date = date ?? Day.AddHours(20), StartTime = TimeSpan.FromHours(hour), DoctorId = d.DoctorId, PatientName = name, PatientPhone = phone,
                PatientId = p?.PatientId, ClinicRoomId = room?.ClinicRoomId, ClinicBranchId = Br.ClinicBranchId, BookingStatusId = (int)status,
                DoctorStatus = (int?)doctorStatus, ReservationNumber = hour
            }, (ops ?? []).ToList(), Id, by, user);
    }

    Clinic NewClinic()
    {
        var id = DatabaseFixture.NewClinicId();
        // D1 has CreatedId "d1" and P has mobile "0777", which the phone search relies on.
        var c = new Clinic { Id = id, Db = fixture.CreateContext(), Br = new() { ClinicId = id, Name = "Main" }, Br2 = new() { ClinicId = id, Name = "North" },
            D1 = new() { ClinicId = id, Name = "Dr One", CreatedId = "d1" }, D2 = new() { ClinicId = id, Name = "Dr Two" },
            P = new() { ClinicId = id, FirstName = "Lina", FullName = "Lina Haddad", SearchName = "linahaddad", Mobile = "0777" },
            Op1 = new() { ClinicId = id, Name = "Peel" }, Op2 = new() { ClinicId = id, Name = "Laser" } };
        // The branches have no AddRange of their own; they are saved through the rooms'
        // ClinicBranch navigation, R1 in Main and R2 in North.
        c.R1 = new() { ClinicId = id, Name = "R1", ClinicBranch = c.Br };
        c.R2 = new() { ClinicId = id, Name = "R2", ClinicBranch = c.Br2 };
        c.Db.AddRange(c.R1, c.R2, c.D1, c.D2, c.P, c.Op1, c.Op2);
        c.Db.SaveChanges();
        var s = new Services();
        c.H = new BookingCommonHelper(c.Db, s.ExternalLogger, s.ErrorLogger, s.HttpContextAccessor);
        return c;
    }

    /// <summary>
    /// Rows serializes a result's Data; Ids and Of sort booking ids, so comparisons ignore row
    /// order.
    /// </summary>
    static JArray Rows(object data) => JArray.FromObject(data);
    static int[] Ids(SearchResponseViewModel r) => Rows(r.Data).Select(x => (int)x["BookingId"]).Order().ToArray();
    static int[] Of(params Booking[] b) => b.Select(x => x.BookingId).Order().ToArray();

    /// <summary>
    /// Adds status-log rows stamped at the given minutes after Day, which the duration reports turn
    /// into elapsed minutes.
    /// </summary>
    void Logs(Clinic c, Booking b, params (S Status, int Minute)[] logs)
    {
        c.Db.BookingStatusLogs.AddRange(logs.Select(l => new BookingStatusLog
            { ClinicId = c.Id, BookingId = b.BookingId, BookingStatusId = (int)l.Status, CreatedDate = Day.AddMinutes(l.Minute) }));
        c.Db.SaveChanges();
    }

    [Fact]
    public async Task Insert()
    {
        var c = NewClinic();
        // The same operation listed twice is stored twice, and user u7 becomes the status log's
        // creator.
        var first = await c.Book(c.D1, 9, name: "Sara Alí", status: S.WaitingPatient, user: "u7", ops: [c.Op1.OperationId, c.Op1.OperationId]);
        var second = await c.Book(c.D1, 10);
        using var db = fixture.CreateContext();
        var saved = db.Bookings.Include(b => b.BookingOperation).Include(b => b.BookingStatusLog).Single(b => b.BookingId == first.BookingId);
        // Codes count from 1 within a new clinic.
        Assert.Equal((1, 2), (first.Code, second.Code));
        // The search name is lower-cased with spaces removed, but the accented letter is kept.
        Assert.Equal("saraalí", saved.SearchPatientName);
        Assert.Equal([c.Op1.OperationId, c.Op1.OperationId], saved.BookingOperation.Select(o => o.OperationId));
        var log = Assert.Single(saved.BookingStatusLog);
        Assert.Equal(((int)S.WaitingPatient, 1, c.Id, "u7"), (log.BookingStatusId, log.Code, log.ClinicId, log.CreatedId));
    }

    [Fact]
    public async Task Search()
    {
        var c = NewClinic();
        var b1 = await c.Book(c.D1, 9, name: "Sara Ali", phone: "0500", room: c.R1);
        var b2 = await c.Book(c.D2, 10, p: c.P, room: c.R2, status: S.WaitingPatient);
        var b3 = await c.Book(c.D2, 8, name: "Omar", phone: "0600", date: Day.AddDays(1));
        var b4 = await c.Book(c.D1, 11, date: Day.AddDays(-1));
        b3.ClinicBranchId = c.Br2.ClinicBranchId;
        c.Db.SaveChanges();
        async Task<int[]> Find(BookingSearchModel m, int? restricted = null) => Ids(await c.H.Search(m, c.Id, restrictedDoctorId: restricted));

        // The restricted doctor D1 overrides the requested D2, giving D1's bookings b1 and b4.
        Assert.Equal(Of(b1, b4), await Find(new() { DoctorId = c.D2.DoctorId }, c.D1.DoctorId));
        // Under restriction to D1, room R2 matches nothing, since b2 in R2 belongs to D2.
        Assert.Empty(await Find(new() { ClinicRoomList = [c.R2.ClinicRoomId] }, c.D1.DoctorId));
        // Without a restriction, doctor and room filters add up: D1's b1 and b4, plus b2 in R2.
        Assert.Equal(Of(b1, b2, b4), await Find(new() { DoctorId = c.D1.DoctorId, ClinicRoomList = [c.R2.ClinicRoomId] }));
        Assert.Equal(Of(b1), await Find(new() { PatientName = "SARA ali" }));
        // Patient id and phone list also combine: b2 by patient, b3 by phone.
        Assert.Equal(Of(b2, b3), await Find(new() { PatientId = c.P.PatientId, PatientPhoneList = ["0600"] }));
        // A linked patient's mobile is matched even though b2 has no PatientPhone of its own.
        Assert.Equal(Of(b2), await Find(new() { PatientPhoneList = ["0777"] }));
        Assert.Equal(Of(b3), await Find(new() { ClinicBranchList = [c.Br2.ClinicBranchId] }));
        Assert.Equal(Of(b2), await Find(new() { BookingStatusList = [(int)S.WaitingPatient] }));
        // From and to both at 08:00 on Day still match b1 and b2, which are dated 20:00 that day.
        Assert.Equal(Of(b1, b2), await Find(new() { DateFrom = Day.AddHours(8), DateTo = Day.AddHours(8) }));
        // Rows run by date then start time (b4, b1, b2, b3), so skipping one yields b1; Total
        // counts all four, not the page.
        var page = await c.H.Search(new() { Skip = 1, Take = 1 }, c.Id);
        Assert.Equal((4, b1.BookingId), (page.Total, Ids(page).Single()));
    }

    [Fact]
    public async Task SearchByIds_and_showUser_names()
    {
        var c = NewClinic();
        var k = $"c{c.Id}";
        // Each user kind resolves to a name a different way: a ClinicUser and a Manger by Name, a
        // DoctorUser through its doctor, and a PatientUser through the patient's FullName.
        c.Db.AddRange(new ClinicUser { Id = k + "cu", ClinicId = c.Id, Name = "Rana" }, new DoctorUser { Id = k + "du", DoctorId = c.D1.DoctorId },
            new PatientUser { Id = k + "pu", PatientId = c.P.PatientId }, new Manger { Id = k + "mg", Name = "Mona" });
        c.Db.SaveChanges();
        var byClinic = await c.Book(c.D1, 8, user: k + "cu");
        var byDoctor = await c.Book(c.D1, 9, by: UserTypeEnum.DoctorUser, user: k + "du");
        var byPatient = await c.Book(c.D1, 10, by: UserTypeEnum.Patient, user: k + "pu");
        var byManager = await c.Book(c.D1, 11, by: UserTypeEnum.Managers, user: k + "mg");
        (byManager.ModifiedId, byManager.ModifiedByType) = (k + "cu", UserTypeEnum.ClinicUser);
        c.Db.SaveChanges();
        // An unknown creator id gives a null name rather than dropping the row.
        var unknown = await c.Book(c.D1, 12, user: "nobody");
        var other = await NewClinic().Book(c.D1, 9);

        var rows = Rows((await c.H.Search(new(), c.Id, showUser: true)).Data);
        string Name(Booking b, string who = "CreatedBy") => (string)rows.Single(r => (int)r["BookingId"] == b.BookingId)["user"][who]["Name"];
        Assert.Equal(["Rana", "Dr One", "Lina Haddad", "Mona", null], new[] { byClinic, byDoctor, byPatient, byManager, unknown }.Select(b => Name(b)));
        Assert.Equal("Rana", Name(byManager, "ModifiedBy"));

        // Duplicates, 0, -1 and another clinic's booking are all left out, so only two bookings
        // come back.
        var ids = await c.H.SearchByIds([byManager.BookingId, byManager.BookingId, 0, -1, byClinic.BookingId, other.BookingId], new(), c.Id, showUser: true);
        rows = Rows(ids.Data);
        Assert.Equal((2, "Mona"), (ids.Total, Name(byManager)));
        Assert.Equal(0, (await c.H.SearchByIds([0], new(), c.Id)).Total);
    }

    [Fact]
    public async Task StatusDurationReport()
    {
        var c = NewClinic();
        var b = await c.Book(c.D1, 9, status: S.Done);
        // Waiting at minute 0, in session at 10 and done at 25 give gaps of 10 and 15 minutes.
        Logs(c, b, (S.WaitingPatient, 0), (S.InSession, 10), (S.Done, 25));
        var row = Rows((await c.H.StatusDurationReport(new(), c.Id)).Data).Single();
        Assert.Equal((10, 15), ((int)row["StatusInRoomTime"], (int)row["StatusSittingTime"]));
    }

    [Fact]
    public async Task DoneWithoutOperationReport()
    {
        var c = NewClinic();
        c.Db.Add(new ClinicUser { Id = $"c{c.Id}cu", ClinicId = c.Id, Name = "Rana" });
        // Two operations, and the second one, Laser, is then given a record id. Only Peel counts
        // as missing, and the second booking, which is not Done, is not listed.
        var done = await c.Book(c.D1, 9, status: S.Done, user: $"c{c.Id}cu", ops: [c.Op1.OperationId, c.Op2.OperationId]);
        await c.Book(c.D1, 10, ops: [c.Op1.OperationId]);
        done.BookingOperation.Last().OperationRecordId = 99;
        c.Db.SaveChanges();
        var res = await c.H.DoneWithoutOperationReport(new(), c.Id);
        var row = Rows(res.Data).Single();
        Assert.Equal((1, done.BookingId, "Rana"), (res.Total, (int)row["BookingId"], (string)row["User"]["CreatedBy"]["Name"]));
        Assert.Equal(["Peel"], row["OperationNotExistList"].Select(o => (string)o["Name"]));
        // Pages follow the start time, whatever order the bookings were made in.
        var early = await c.Book(c.D2, 8, status: S.Done, ops: [c.Op1.OperationId]);
        async Task<int> Page(int skip) => (int)Rows((await c.H.DoneWithoutOperationReport(new() { Skip = skip, Take = 1 }, c.Id)).Data).Single()["BookingId"];
        Assert.Equal((early.BookingId, done.BookingId), (await Page(0), await Page(1)));
    }

    [Fact]
    public async Task GetAllForSearch()
    {
        var c = NewClinic();
        await c.Book(c.D1, 7);
        var b = await c.Book(c.D1, 8, status: S.WaitingPatient, doctorStatus: S.InSession);
        var f = await c.Book(c.D1, 9, doctorStatus: S.InSession);
        var g = await c.Book(c.D1, 10, doctorStatus: S.WaitingPayment);
        var d = await c.Book(c.D1, 11, status: S.WaitingPayment, doctorStatus: S.Serviced);
        var k = await c.Book(c.D2, 12, doctorStatus: S.InSession);
        await c.Book(c.D1, 9, doctorStatus: S.InSession, date: Day.AddDays(1));
        await NewClinic().Book(c.D1, 9, doctorStatus: S.InSession);
        // Only b gets a BookingAction, so it alone shows HasAction true; f's single status log
        // gets a LogType and LogId to check they pass through.
        c.Db.BookingActions.Add(new BookingAction { BookingId = b.BookingId });
        (f.BookingStatusLog.Single().LogType, f.BookingStatusLog.Single().LogId) = ("Payment", 55);
        c.Db.SaveChanges();
        BookingSearchModel Model() => new() { Date = Day.AddHours(13), Status = [1, 3, 4, 7], DoctorStatuses = [7, 5, 3], RowsPerPage = 2 };

        // Rows come in start-time order b, f, d, so rows[1] below is f; bookings on the next day
        // or in another clinic are not counted.
        var res = await c.H.GetAllForSearch(Model(), c.Id);
        var rows = Rows(res.Data);
        Assert.Equal(5, res.Total);
        Assert.Equal(Of(b, f, d), Ids(res));
        Assert.Equal([true, false, false], rows.Select(r => (bool)r["HasAction"]));
        Assert.All(rows, r => Assert.Equal((int)r["BookingId"], (int)r["BookingStatusLogList"].Single()["BookingId"]));
        Assert.Equal(("Payment", 55), ((string)rows[1]["BookingStatusLogList"][0]["LogType"], (int)rows[1]["BookingStatusLogList"][0]["LogId"]));
        var meta = JObject.FromObject(res.Meta);
        // The meta lists f and k as in-session ids and g as waiting, apart from the rows returned.
        Assert.Equal(Of(f, k), meta["InSessionImportantIds"].Select(x => (int)x).Order());
        Assert.Equal(Of(g), meta["WaitingImportantIds"].Select(x => (int)x));

        // Passing D2 limits the board to that doctor's booking, k.
        var own = await c.H.GetAllForSearch(Model(), c.Id, c.D2.DoctorId);
        Assert.Equal((1, k.BookingId), (own.Total, (int)Rows(own.Data).Single()["BookingId"]));
    }

    [Fact]
    public async Task GetBooking()
    {
        var c = NewClinic();
        (await c.Book(c.D1, 4, room: c.R2, by: UserTypeEnum.UserTypeType, user: "7")).ModifiedId = "8";
        await c.Book(c.D1, 9);
        var dict = new Dictionary<int, string> { [7] = "Seven" };
        var query = c.Db.Bookings.Where(b => b.ClinicId == c.Id).OrderBy(b => b.BookingId);
        var full = Rows(await c.H.GetBooking(query, dict, true, true));
        Assert.Equal(("Seven", "8", null), ((string)full[0]["CreatedBy"]["Name"], (string)full[0]["ModifiedBy"]["UserId"], (string)full[0]["ModifiedBy"]["Name"]));
        // The branch shown is North, the room's branch, though Book filed the booking under Main.
        Assert.Equal((false, 4, 1, "North"), ((bool)full[0]["IsTime"], (int)full[0]["ReservationNumber"], full[0]["BookingStatusLog"].Count(), (string)full[0]["ClinicBranch"]["Name"]));
        // The second booking, created by ClinicUser "u", gets no CreatedBy from this call.
        Assert.Null(full[1]["CreatedBy"]);

        // With both flags false, IsTime is true, ReservationNumber is null, and no status logs or
        // CreatedBy come back.
        var plain = Rows(await c.H.GetBooking(query, dict, false, false))[0];
        Assert.Equal((true, null, 0, null), ((bool)plain["IsTime"], (int?)plain["ReservationNumber"], plain["BookingStatusLog"].Count(), plain["CreatedBy"]));
    }

    [Fact]
    public async Task GetBookings()
    {
        var c = NewClinic();
        var x = await c.Book(c.D1, 9, status: S.Done);
        var y = await c.Book(c.D1, 10, status: S.Done);
        await c.Book(c.D1, 11, status: S.Done);
        // x waits 10 and is served 30 minutes; y waits 5 and is served 5. The meta totals are
        // therefore 15 and 35.
        Logs(c, x, (S.WaitingPatient, 0), (S.InSession, 10), (S.Done, 40));
        Logs(c, y, (S.WaitingPatient, 0), (S.InSession, 5), (S.Done, 10));
        // The third Done booking has no status logs and is not counted in Total 2.
        var first = await c.H.GetBookings(c.Id, new() { Page = 1, Take = 1 }, null);
        var row = Rows(first.Data).Single();
        Assert.Equal((2, x.BookingId, 10, 30), (first.Total, (int)row["bookingId"], (int)row["waitingTimeMinutes"], (int)row["servingTimeMinutes"]));
        var meta = JObject.FromObject(first.Meta);
        Assert.Equal((15, 35), ((int)meta["totalQueueWaitingTimeMinutes"], (int)meta["totalQueueServingTimeMinutes"]));
        // Meta is given only on the first page.
        Assert.Null((await c.H.GetBookings(c.Id, new() { Page = 2, Skip = 1, Take = 1 }, null)).Meta);
    }

    [Fact]
    public async Task GetBookingDetailsbyClinicId()
    {
        var c = NewClinic();
        // Booked first but a day later, this booking is listed after earlier; another clinic's
        // booking is left out.
        var later = await c.Book(c.D1, 9, date: Day.AddDays(1));
        var earlier = await c.Book(c.D1, 9);
        await NewClinic().Book(c.D1, 9);
        var rows = Rows(await c.H.GetBookingDetailsbyClinicId(c.Id));
        Assert.Equal([earlier.BookingId, later.BookingId], rows.Select(r => (int)r["BookingId"]));
    }

    [Fact]
    public async Task SearchPatientBookingDetailDoctorAsync()
    {
        var c = NewClinic();
        var x = await c.Book(c.D1, 9, name: "Sara Ali", phone: "0500");
        var y = await c.Book(c.D2, 10, status: S.WaitingPatient);
        await NewClinic().Book(c.D1, 9, name: "Sara Ali");
        var treatment = x.Treatment = new Treatment { Name = "Acne" };
        // The appointment, detail and treatment rows supply x's image path, next appointment date
        // and treatment id; y's names and number come only from its appointment row.
        c.Db.AddRange(new ClinicPatientAppointment { BookingId = x.BookingId, GetImagePath = "x.png" }, new BookingDetail { BookingId = x.BookingId, AppointmnetDate = Day.AddDays(7) },
            new ClinicPatientAppointment { BookingId = y.BookingId, PatientFirstName = "Omar", PatientLastName = "Khan", ContactNumber = "0999" });
        c.Db.SaveChanges();

        // The keyword "Sara" with Status [1] matches x only, not the other clinic's booking of the
        // same name.
        var sara = await c.H.SearchPatientBookingDetailDoctorAsync(c.Id, new() { KeyWord = "Sara", Status = [1] });
        var s = Assert.Single((List<SearchDataModel>)sara.Data);
        Assert.Equal((x.BookingId, c.Br.ClinicBranchId, "x.png", Day.AddDays(7), treatment.Id, "Dr One", "Sara Ali", null, "0500", x.Date),
            (s.Id, s.BranchId, s.ImagePath, s.NextAppointmentDate, s.TreatmentId, s.DoctorName, s.PatientFirstName, s.PatientLastName, s.WhatsappNo, s.AppointmnetDate));
        Assert.False(string.IsNullOrEmpty(s.DoctorEncryptedUserId));

        // Restricted to D2 with Take 1, it returns y, and Total is 1.
        var all = await c.H.SearchPatientBookingDetailDoctorAsync(c.Id, new() { Take = 1 }, c.D2.DoctorId);
        var o = Assert.Single((List<SearchDataModel>)all.Data);
        Assert.Equal((1, (int)S.WaitingPatient, "Omar", "Khan", "0999"), (all.Total, o.Status, o.PatientFirstName, o.PatientLastName, o.PatientMobileNo));
    }
}
