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

namespace BeldaRex.Tests;

/// <summary>Doctors' procedure times and hours, stock consumption and the operation search.</summary>
public class StaffTests(DatabaseFixture fixture) : IClassFixture<DatabaseFixture>
{
    private readonly Services _s = new();
    private readonly int _clinic = DatabaseFixture.NewClinicId();

    private IDoctorOperationTimeCommonHelper OperationTimes(DraleTecContext db) => new DoctorOperationTimeCommonHelper(db, _s.ExternalLogger, _s.ErrorLogger, _s.HttpContextAccessor);
    private IDoctorWorkingTimeCommonHelper WorkingTimes(DraleTecContext db) => new DoctorWorkingTimeCommonHelper(db, _s.ExternalLogger, _s.ErrorLogger, _s.HttpContextAccessor);
    private IStockConsumptionCommonHelper Stock(DraleTecContext db) => new StockConsumptionCommonHelper(db, _s.ExternalLogger, _s.ErrorLogger, _s.HttpContextAccessor);

    private T Add<T>(DraleTecContext db, T row) where T : class
    {
        db.Add(row);
        db.SaveChanges();
        return row;
    }

    private Doctor NewDoctor(DraleTecContext db, string name = "Dr A") => Add(db, new Doctor { ClinicId = _clinic, Name = name });
    private Operation NewOperation(DraleTecContext db, string name, OperationCategory? category = null, bool active = true) =>
        Add(db, new Operation { ClinicId = _clinic, Name = name, IsActive = active, OperationCategory = category });
    private DoctorOperationTime Time(DraleTecContext db, int minutes, int? doctorId = null, int? operationId = null, int? categoryId = null) =>
        Add(db, new DoctorOperationTime { ClinicId = _clinic, DoctorId = doctorId, OperationId = operationId, OperationCategoryId = categoryId, TimePerMinute = minutes });

    [Fact]
    public async Task OperationTime_TakesTheMostSpecificSetting()
    {
        using var db = fixture.CreateContext();
        var doctor = NewDoctor(db);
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

        foreach (var row in rows.Reverse())
        {
            Assert.Equal(row.TimePerMinute, await OperationTimes(db).CalculateDoctorOperationTime(op.OperationId, doctor.DoctorId, _clinic));
            db.Remove(row);
            db.SaveChanges();
        }
        Assert.Equal(0, await OperationTimes(db).CalculateDoctorOperationTime(op.OperationId, doctor.DoctorId, _clinic));
    }

    [Fact]
    public async Task OperationTime_IsZeroForInactiveOrMissingAndNonPositive()
    {
        using var db = fixture.CreateContext();
        var doctor = NewDoctor(db);
        var inactive = NewOperation(db, "Old", active: false);
        var op = NewOperation(db, "Peel");
        Time(db, 60);
        var helper = OperationTimes(db);

        Assert.Equal(0, await helper.CalculateDoctorOperationTime(inactive.OperationId, doctor.DoctorId, _clinic));
        Assert.Equal(0, await helper.CalculateDoctorOperationTime(op.OperationId, doctor.DoctorId + 1000, _clinic));
        Assert.Equal(0, await helper.CalculateDoctorOperationTime(op.OperationId + 1000, doctor.DoctorId, _clinic));
        Assert.Equal(60, await helper.CalculateDoctorOperationTime(op.OperationId, doctor.DoctorId, _clinic));
        // A non-positive row still wins over the wider default.
        Time(db, -5, doctor.DoctorId, op.OperationId);
        Assert.Equal(0, await helper.CalculateDoctorOperationTime(op.OperationId, doctor.DoctorId, _clinic));
    }

    [Fact]
    public async Task OperationTime_UncategorisedOperationSkipsOtherOperationsSettings()
    {
        using var db = fixture.CreateContext();
        var doctor = NewDoctor(db);
        var op = NewOperation(db, "Peel");
        var other = NewOperation(db, "Other");
        Time(db, 45, doctor.DoctorId, other.OperationId);
        Time(db, 25, operationId: other.OperationId);
        Time(db, 50, doctorId: doctor.DoctorId);

        Assert.Equal(50, await OperationTimes(db).CalculateDoctorOperationTime(op.OperationId, doctor.DoctorId, _clinic));
    }

    private static readonly DateTime Monday = new(2025, 6, 2);

    private Doctor WeeklyHours(DraleTecContext db)
    {
        var doctor = NewDoctor(db);
        Add(db, new DoctorWorkingTime { ClinicId = _clinic, DoctorId = doctor.DoctorId, DayOfWeek = DayOfWeek.Monday, StartTime = "09:00", EndTime = "17:00" });
        Add(db, new DoctorWorkingTime { ClinicId = _clinic, DoctorId = doctor.DoctorId, BranchId = 1, DayOfWeek = DayOfWeek.Monday, StartTime = "10:00", EndTime = "14:00" });
        return doctor;
    }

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

        Assert.Equal((TimeSpan.FromHours(10), TimeSpan.FromHours(14)), await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 1, Monday.AddHours(15)));
        Assert.Equal((TimeSpan.FromHours(9), TimeSpan.FromHours(17)), await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 3, Monday));
        Assert.Null(await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 1, Monday.AddDays(1)));
        Assert.Equal((TimeSpan.FromHours(12), TimeSpan.FromHours(13)), await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 1, Monday.AddDays(7).AddHours(8)));
        Assert.Equal((TimeSpan.FromHours(15), TimeSpan.FromHours(16)), await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 2, Monday.AddDays(7)));
        Assert.Equal((TimeSpan.FromHours(10), TimeSpan.FromHours(14)), await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 1, Monday.AddDays(14)));
        Assert.Null(await helper.GetWorkingHoursForDate(_clinic, doctor.DoctorId, 1, Monday.AddDays(21)));
    }

    [Fact]
    public async Task HasWorkingHoursForDate_FalseOnACancelledDay()
    {
        using var db = fixture.CreateContext();
        var doctor = WeeklyHours(db);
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
        Task<bool> Slot(DateTime day, double from, double to) =>
            helper.IsWithinDoctorWorkingHours(_clinic, doctor.DoctorId, 1, day, TimeSpan.FromHours(from), TimeSpan.FromHours(to));

        Assert.True(await Slot(Monday, 10, 14));
        Assert.True(await Slot(Monday, 11, 12.5));
        Assert.False(await Slot(Monday, 9.5, 11));
        Assert.False(await Slot(Monday, 13, 14.5));
        Assert.False(await Slot(Monday.AddDays(1), 10, 11));
    }
}
