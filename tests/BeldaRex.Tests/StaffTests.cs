/*
 * Runs the doctor operation-time, doctor working-time, stock-consumption and operation-search
 * helpers against the PostgreSQL database that DatabaseFixture gives each test class, and checks
 * the precedence rules, filters, ordering and paging they must keep. Each test saves its rows
 * through the shared Add helper and then builds a helper over the same context to read them back.
 * Every test instance draws a fresh clinic id, so rows written by other tests in the shared
 * database never match its queries.
 */
using BeldaRex.Interfaces;
using BeldaRex.MedicalStaffSection;
using BeldaRex.OperationSection;
using BeldaRex.StockConsumptionSection;
using DraleTecCore.Models.OperationSection;
using DraleTecCore.Models.StockTransactionSection;
using DraleTecModel;
using DraleTecModel.ClinicSection;
using DraleTecModel.MedicalStaffSection;
using DraleTecModel.OperationRecordSection;
using DraleTecModel.OperationSection;
using DraleTecModel.PatientSection;
using DraleTecModel.StockTransactionSection;
using DraleTecModel.StockTransactionSection.Sales;
using Newtonsoft.Json.Linq;
using static BeldaRex.Tests.StaffTests;

namespace BeldaRex.Tests;

public class StaffTests(DatabaseFixture fixture) : IClassFixture<DatabaseFixture>
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own Services and its
    /// own log list.
    /// </summary>
    private readonly Services _s = new();
    /// <summary>
    /// The clinic id is drawn per test instance, which keeps each test's rows apart from the others
    /// in the one database.
    /// </summary>
    private readonly int _clinic = DatabaseFixture.NewClinicId();

    /// <summary>
    /// Each call builds a new helper over the given context, so it reads the rows saved through
    /// that same context.
    /// </summary>
    private IDoctorOperationTimeCommonHelper OperationTimes(DraleTecContext db) => new DoctorOperationTimeCommonHelper(db, _s.ExternalLogger, _s.ErrorLogger, _s.HttpContextAccessor);
    private IDoctorWorkingTimeCommonHelper WorkingTimes(DraleTecContext db) => new DoctorWorkingTimeCommonHelper(db, _s.ExternalLogger, _s.ErrorLogger, _s.HttpContextAccessor);

    /// <summary>
    /// Saving at once assigns the generated keys, so the next row can use them. It also saves new
    /// related entities reached through navigations, such as an OperationCategory set on an
    /// Operation.
    /// </summary>
    internal static T Add<T>(DraleTecContext db, T row) where T : class
    {
        db.Add(row);
        db.SaveChanges();
        return row;
    }

    private Doctor NewDoctor(DraleTecContext db, string name = "Dr A") => Add(db, new Doctor { ClinicId = _clinic, Name = name });
    private Operation NewOperation(DraleTecContext db, string name, OperationCategory? category = null, bool active = true) =>
        Add(db, new Operation { ClinicId = _clinic, Name = name, IsActive = active, OperationCategory = category });
    /// <summary>
    /// A null doctor, operation or category widens a row's reach, and a row with all three null is
    /// the clinic-wide default.
    /// </summary>
    private DoctorOperationTime Time(DraleTecContext db, int minutes, int? doctorId = null, int? operationId = null, int? categoryId = null) =>
        Add(db, new DoctorOperationTime { ClinicId = _clinic, DoctorId = doctorId, OperationId = operationId, OperationCategoryId = categoryId, TimePerMinute = minutes });

    [Fact]
    public async Task OperationTime_TakesTheMostSpecificSetting()
    {
        // The rows below run from least to most specific, so their minutes fall as specificity
        // rises: 60 default, 50 doctor, 40 category, 30 doctor plus category, 20 operation, 10
        // doctor plus operation.
        using var db = fixture.CreateContext();
        var doctor = NewDoctor(db);
        // The category is not saved here; NewOperation saves it through the navigation, and only
        // after that does OperationCategoryId hold a real id.
        var category = new OperationCategory { ClinicId = _clinic, Name = "Skin" };
        var op = NewOperation(db, "Peel", category);
        var rows = new[]
        {
            Time(db, 60),
            Time(db, 50, doctorId: doctor.DoctorId),
            Time(db, 40, categoryId: category.OperationCategoryId),
            Time(db, 30, doctor.DoctorId, categoryId: category.OperationCategoryId),
            Time(db, 20, operationId: op.OperationId),
            Time(db, 10, doctor.DoctorId, op.OperationId),
        };

        // Going from the most specific row down, each pass expects the best row still left, then
        // deletes it to expose the next one: 10, then 20, then 30, and on to 60.
        foreach (var row in rows.Reverse())
        {
            Assert.Equal(row.TimePerMinute, await OperationTimes(db).CalculateDoctorOperationTime(op.OperationId, doctor.DoctorId, _clinic));
            db.Remove(row);
            db.SaveChanges();
        }
        // With every row deleted, no setting applies and the result is 0.
        Assert.Equal(0, await OperationTimes(db).CalculateDoctorOperationTime(op.OperationId, doctor.DoctorId, _clinic));
    }

    [Fact]
    public async Task OperationTime_IsZeroForInactiveOrMissingAndNonPositive()
    {
        using var db = fixture.CreateContext();
        var doctor = NewDoctor(db);
        var inactive = NewOperation(db, "Old", active: false);
        var op = NewOperation(db, "Peel");
        // Only the clinic-wide 60-minute default exists at this point.
        Time(db, 60);
        var helper = OperationTimes(db);

        // An inactive operation yields 0 even though the default would match it.
        Assert.Equal(0, await helper.CalculateDoctorOperationTime(inactive.OperationId, doctor.DoctorId, _clinic));
        // A doctor id with no Doctor row yields 0 rather than the default.
        Assert.Equal(0, await helper.CalculateDoctorOperationTime(op.OperationId, doctor.DoctorId + 1000, _clinic));
        Assert.Equal(0, await helper.CalculateDoctorOperationTime(op.OperationId + 1000, doctor.DoctorId, _clinic));
        Assert.Equal(60, await helper.CalculateDoctorOperationTime(op.OperationId, doctor.DoctorId, _clinic));
        // A non-positive row still wins over the wider default.
        Time(db, -5, doctor.DoctorId, op.OperationId);
        // The helper returns 0 here, not -5, and it does not fall back to the 60-minute default.
        Assert.Equal(0, await helper.CalculateDoctorOperationTime(op.OperationId, doctor.DoctorId, _clinic));
    }

    [Fact]
    public async Task OperationTime_SkipsOtherOperationsSettings()
    {
        using var db = fixture.CreateContext();
        var doctor = NewDoctor(db);
        var op = NewOperation(db, "Peel");
        var other = NewOperation(db, "Other");
        // The 45 and 25 rows name another operation, so neither may apply to op. The doctor-wide
        // 50 is then the best match.
        Time(db, 45, doctor.DoctorId, other.OperationId);
        Time(db, 25, operationId: other.OperationId);
        Time(db, 50, doctorId: doctor.DoctorId);

        Assert.Equal(50, await OperationTimes(db).CalculateDoctorOperationTime(op.OperationId, doctor.DoctorId, _clinic));
        // Another operation's rows that also name its category are not the category's setting.
        var category = new OperationCategory { ClinicId = _clinic, Name = "Skin" };
        var face = NewOperation(db, "Face", category);
        var neck = NewOperation(db, "Neck", category);
        // Read as category settings, the 35 and 15 rows would outrank the doctor-wide 50. Face
        // still gets 50 because both rows name Neck.
        Time(db, 35, doctor.DoctorId, neck.OperationId, category.OperationCategoryId);
        Time(db, 15, operationId: neck.OperationId, categoryId: category.OperationCategoryId);
        Assert.Equal(50, await OperationTimes(db).CalculateDoctorOperationTime(face.OperationId, doctor.DoctorId, _clinic));
    }

    /// <summary>
    /// A fixed Monday at midnight. Adding 7, 14 or 21 days lands on later Mondays, and adding 1 day
    /// lands on a Tuesday.
    /// </summary>
    private static readonly DateTime Monday = new(2025, 6, 2);

    /// <summary>
    /// Gives the doctor two Monday rows. The one without a branch (09:00–17:00) covers all
    /// branches, and branch 1 has its own 10:00–14:00.
    /// </summary>
    private Doctor WeeklyHours(DraleTecContext db)
    {
        var doctor = NewDoctor(db);
        Add(db, new DoctorWorkingTime { ClinicId = _clinic, DoctorId = doctor.DoctorId, DayOfWeek = DayOfWeek.Monday, StartTime = "09:00", EndTime = "17:00" });
        Add(db, new DoctorWorkingTime { ClinicId = _clinic, DoctorId = doctor.DoctorId, BranchId = 1, DayOfWeek = DayOfWeek.Monday, StartTime = "10:00", EndTime = "14:00" });
        return doctor;
    }

    /// <summary>
    /// The exception covers the single given day. The tests treat branch 0 as applying to every
    /// branch that has no exception of its own.
    /// </summary>
    private void Exception(DraleTecContext db, Doctor doctor, DateTime day, int branchId, bool cancelled, string? start, string? end) =>
        Add(db, new DoctorWorkingTimeException { ClinicId = _clinic, DoctorId = doctor.DoctorId, BranchId = branchId, DateFrom = day, DateTo = day, IsCancelled = cancelled, StartTime = start, EndTime = end, CreatedDate = DateTime.UtcNow });

    [Fact]
    public async Task GetWorkingHoursForDate_ExceptionThenBranchThenAllBranches()
    {
        using var db = fixture.CreateContext();
        var doctor = WeeklyHours(db);
        var helper = WorkingTimes(db);
        Exception(db, doctor, Monday.AddDays(7), 0, false, "12:00", "13:00");
        Exception(db, doctor, Monday.AddDays(7), 2, false, "15:00", "16:00");
        Exception(db, doctor, Monday.AddDays(14), 0, false, "12:00", null);
        Exception(db, doctor, Monday.AddDays(21), 0, true, null, null);

        // The branch-1 weekly row wins over the all-branches row. The 15:00 time on the date does
        // not affect the lookup.
        Assert.Equal((TimeSpan.FromHours(10), TimeSpan.FromHours(14)), await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 1, Monday.AddHours(15)));
        // Branch 3 has no row of its own, so it falls back to the all-branches 09:00–17:00.
        Assert.Equal((TimeSpan.FromHours(9), TimeSpan.FromHours(17)), await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 3, Monday));
        // No weekly row exists for Tuesday, so the result is null.
        Assert.Null(await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 1, Monday.AddDays(1)));
        // On this Monday the branch-0 exception overrides branch 1's weekly 10:00–14:00.
        Assert.Equal((TimeSpan.FromHours(12), TimeSpan.FromHours(13)), await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 1, Monday.AddDays(7).AddHours(8)));
        // Branch 2's own exception wins over the branch-0 one on the same day.
        Assert.Equal((TimeSpan.FromHours(15), TimeSpan.FromHours(16)), await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 2, Monday.AddDays(7)));
        // The exception for this day has no end time, so it is ignored and branch 1's weekly hours
        // apply.
        Assert.Equal((TimeSpan.FromHours(10), TimeSpan.FromHours(14)), await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 1, Monday.AddDays(14)));
        // A cancelled exception removes the day entirely.
        Assert.Null(await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 1, Monday.AddDays(21)));
    }

    [Fact]
    public async Task HasWorkingHoursForDate_FalseOnACancelledDay()
    {
        using var db = fixture.CreateContext();
        var doctor = WeeklyHours(db);
        // Because the exception is cancelled, its 09:00–17:00 times do not count.
        Exception(db, doctor, Monday.AddDays(7), 0, true, "09:00", "17:00");

        Assert.True(await WorkingTimes(db).HasWorkingHoursForDate(_clinic, doctor.DoctorId, 1, Monday));
        Assert.False(await WorkingTimes(db).HasWorkingHoursForDate(_clinic, doctor.DoctorId, 1, Monday.AddDays(7)));
    }

    [Fact]
    public async Task IsWithinDoctorWorkingHours_SlotMustLieInsideTheHours()
    {
        using var db = fixture.CreateContext();
        var doctor = WeeklyHours(db);
        var helper = WorkingTimes(db);
        // Hours are fractional, so 12.5 becomes 12:30.
        Task<bool> Slot(DateTime day, double from, double to) =>
            helper.IsWithinDoctorWorkingHours(_clinic, doctor.DoctorId, 1, day, TimeSpan.FromHours(from), TimeSpan.FromHours(to));

        // A slot equal to branch 1's 10:00–14:00 passes, so both ends are inclusive.
        Assert.True(await Slot(Monday, 10, 14));
        Assert.True(await Slot(Monday, 11, 12.5));
        // 09:30 falls inside the all-branches hours but before branch 1's 10:00, which shows the
        // branch hours replace the wider ones instead of merging with them.
        Assert.False(await Slot(Monday, 9.5, 11));
        Assert.False(await Slot(Monday, 13, 14.5));
        Assert.False(await Slot(Monday.AddDays(1), 10, 11));
    }
}

public class StockAndOperationTests(DatabaseFixture fixture) : IClassFixture<DatabaseFixture>
{
    private readonly Services _s = new();
    private readonly int _clinic = DatabaseFixture.NewClinicId();

    [Fact]
    public async Task StockConsumption_MergesFiltersAndPages()
    {
        using var db = fixture.CreateContext();
        int c = _clinic;
        var b1 = Add(db, new ClinicBranch { ClinicId = c, Name = "B1" });
        var b2 = Add(db, new ClinicBranch { ClinicId = c, Name = "B2" });
        var d1 = Add(db, new Doctor { ClinicId = c, Name = "D1" });
        var d2 = Add(db, new Doctor { ClinicId = c, Name = "D2" });
        var patient = Add(db, new Patient { ClinicId = c, FirstName = "P", FullName = "P Q" });
        var company = Add(db, new DrugCompany { Name = "C1" });
        // du1 saves this one Unit instance and du2 reuses the tracked entity, so both drug units
        // share one unit.
        var unit = new Unit { Name = "Box" };
        // Only du1 has a cost (5) and a drug company. The company filter below depends on this.
        var du1 = Add(db, new DrugUnit { Unit = unit, Cost = 5, DrugId = Add(db, new Drug { ClinicId = c, Name = "Drug1", DrugCompany = company }).DrugId });
        var du2 = Add(db, new DrugUnit { Unit = unit, DrugId = Add(db, new Drug { ClinicId = c, Name = "Drug2" }).DrugId });
        var stock = Add(db, new ClinicStock { ClinicId = c, Name = "S" });
        var category = new OperationCategory { ClinicId = c, Name = "Skin" };
        var o1 = Add(db, new Operation { ClinicId = c, Name = "Peel", OperationCategory = category });
        var o2 = Add(db, new Operation { ClinicId = c, Name = "Fill" });
        // Each call saves an operation-record drug of count 1 with a new OperationRecord, which is
        // saved along with it through the navigation.
        void Used(string note, ClinicBranch b, Doctor d, Operation o, DateTime date, string time, DrugUnit du) =>
            Add(db, new OperationRecordDrug { ClinicId = c, Notes = note, DrugId = du.DrugId, DrugUnit = du, ClinicStock = stock, Count = 1,
                OperationRecord = new OperationRecord { ClinicId = c, Patient = patient, ClinicBranch = b, Doctor = d, Operation = o, OperationDate = date, OperationTime = time } });
        // A sale line of count 2 on a new SalesBill. Its doctor may be null, as for s2.
        void Sold(string note, ClinicBranch b, Doctor? d, DateTime date, DateTime created, DrugUnit du) =>
            Add(db, new SalesBillItem { ClinicId = c, Notes = note, DrugId = du.DrugId, DrugUnit = du, Count = 2,
                SalesBill = new SalesBill { ClinicId = c, ClinicBranch = b, Doctor = d, ReleaseDate = date, CreatedDate = created, ClinicStock = stock } });
        Used("r1", b1, d1, o1, new DateTime(2025, 3, 10, 9, 0, 0), "09:00", du1);
        Used("r2", b2, d2, o2, new DateTime(2025, 3, 12), "11:00", du2);
        Sold("s1", b1, d1, new DateTime(2025, 3, 11), new DateTime(2025, 3, 11, 14, 5, 0), du2);
        Sold("s2", b2, null, new DateTime(2025, 3, 12), new DateTime(2025, 3, 12, 8, 0, 0), du1);
        IStockConsumptionCommonHelper helper = new StockConsumptionCommonHelper(db, _s.ExternalLogger, _s.ErrorLogger, _s.HttpContextAccessor);
        async Task<string> Rows(StockConsumptionSearchModel m) => string.Join(",", (await helper.GetAllRows(m, c)).Select(r => r.Notes));

        var all = await helper.GetAllRows(new(), c);
        // Rows from both sources merge newest first. The two rows of the later day lead, r2 ahead
        // of s2, followed by s1 and then r1.
        Assert.Equal("r2,s2,s1,r1", string.Join(",", all.Select(r => r.Notes)));
        // all[3] is r1. Its names are flattened from the record's navigations, and CostInStore
        // comes from du1's Cost of 5.
        Assert.Equal(("Drug1", "C1", "Box", "P Q", "D1", "B1", "S", "Peel", 5m), (all[3].DrugName, all[3].DrugCompany, all[3].UnitName, all[3].PatientName, all[3].DoctorName, all[3].BranchName, all[3].StockName, all[3].OperationName, all[3].CostInStore));
        // A sale row carries the literal "SalesBill" as its operation name and takes its time from
        // CreatedDate as "14:05". It has no patient.
        Assert.Equal((StockConsumptionSourceType.SalesBill, "SalesBill", "14:05", "D1", (string?)null), (all[2].SourceType, all[2].OperationName, all[2].OperationTime, all[2].DoctorName, all[2].PatientName));
        Assert.Equal("s1,r1", await Rows(new() { ClinicBranchList = [b1.ClinicBranchId] }));
        // s2 has no doctor, so a filter on d2 matches only r2.
        Assert.Equal("r2", await Rows(new() { DoctorList = [d2.DoctorId] }));
        // The company filter follows the drug, so it matches the du1 rows s2 and r1.
        Assert.Equal("s2,r1", await Rows(new() { DrugCompanyList = [company.DrugCompanyId] }));
        Assert.Equal("r2", await Rows(new() { OperationList = [o2.OperationId] }));
        // Only o1 is in the category, and sale rows never match an operation filter.
        Assert.Equal("r1", await Rows(new() { OperationCategoryList = [category.OperationCategoryId] }));
        // From is 15:00 and To is midnight of s1's day, yet s1 matches, so the bounds compare
        // whole days rather than times.
        Assert.Equal("s1", await Rows(new() { StockConsumptionDateFrom = new DateTime(2025, 3, 11, 15, 0, 0), StockConsumptionDateTo = new DateTime(2025, 3, 11) }));

        // Skip 1, Take 2 over the four merged rows. Total still counts all 4.
        var page = await helper.Search(new() { Skip = 1, Take = 2 }, c);
        Assert.Equal((4, "s2,s1"), (page.Total, string.Join(",", ((List<StockConsumptionListItem>)page.Data).Select(r => r.Notes))));
        // GenerateQuery uses the same day-only bounds: r1 at 09:00 is kept although From is 12:00.
        var query = helper.GenerateQuery(new() { StockConsumptionDateFrom = new DateTime(2025, 3, 10, 12, 0, 0), StockConsumptionDateTo = new DateTime(2025, 3, 10) }, c);
        Assert.Equal(["r1"], query.Select(d => d.Notes).ToList());
    }

    [Fact]
    public async Task OperationSearch_FiltersAndPages()
    {
        using var db = fixture.CreateContext();
        var category = new OperationCategory { ClinicId = _clinic, Name = "Skin" };
        // This operation has a category and two branch links, which later show up in the flattened
        // result.
        Add(db, new Operation { ClinicId = _clinic, Name = "Laser Face", IsActive = true, OperationCategory = category,
            ClinicBranchOperation = [new() { ClinicBranchId = 7 }, new() { ClinicBranchId = 8 }] });
        // IsActive is left unset on Laser Leg, yet the IsActive = false filter below matches it.
        Add(db, new Operation { ClinicId = _clinic, Name = "Laser Leg", IsLock = true });
        Add(db, new Operation { ClinicId = _clinic, Name = "Botox", IsActive = true, ShowToPatient = true });
        IOperationCommonHelper helper = new OperationCommonHelper(db, _s.ExternalLogger, _s.ErrorLogger, _s.HttpContextAccessor);
        // Data is read through a JArray, so fields are looked up by property name.
        async Task<JArray> Find(OperationSearchModel m) => JArray.FromObject((await helper.Search(m, _clinic)).Data);
        async Task<string> Names(OperationSearchModel m) => string.Join(",", (await Find(m)).Select(o => o["Name"]));

        // The expected order is Laser Leg, Laser Face, Botox, which is reverse alphabetical by
        // name and not the order of insertion.
        Assert.Equal("Laser Leg,Laser Face,Botox", await Names(new()));
        // The name filter matches both operations whose names contain "Laser".
        Assert.Equal("Laser Leg,Laser Face", await Names(new() { OperationName = "Laser" }));
        Assert.Equal("Laser Leg", await Names(new() { IsActive = false }));
        Assert.Equal("Laser Leg", await Names(new() { IsLock = true }));
        Assert.Equal("Botox", await Names(new() { ShowToPatient = true }));
        var face = (await Find(new() { operationCategoryId = category.OperationCategoryId })).Single();
        // Branch ids are sorted before comparing because the test does not fix their order.
        Assert.Equal(("Skin", "7,8"), ((string)face["OperationCategoryName"], string.Join(",", face["ClinicBranchOperationList"].Values<int>().Order())));

        var page = await helper.Search(new() { Skip = 1, Take = 1 }, _clinic);
        // With Skip 1 and Take 1 in the default order, the one item is Laser Face, while Total
        // still counts all 3.
        Assert.Equal((3, "Laser Face"), (page.Total, (string)JArray.FromObject(page.Data).Single()["Name"]));
    }
}
