/*
 * Tests BaseCommonHelper against the shared DatabaseFixture database. They cover reading
 * per-clinic and per-user JSON settings rows (async and sync), the two-step custom-package switch,
 * the storage holder name, the day-start hour and its fallback, a branch's local clock and
 * business day, search-name folding, and error logging. Every test takes a fresh clinic id from
 * NewClinicId, so rows left by other tests in the same database never match its queries. Services
 * supplies the loggers and the HTTP context accessor, and its Log collects what the helper logged.
 */
using DraleTecCore.Enums;
using DraleTecCore.Models.ClinicSection.ClinicConfig;
using DraleTecCore.Models.ClinicUserSection;
using DraleTecModel.ClinicSection;
using DraleTecModel.ClinicUserSection;
using Microsoft.AspNetCore.Http;

namespace BeldaRex.Tests;

public class BaseCommonHelperTests(DatabaseFixture fixture) : IClassFixture<DatabaseFixture>
{
    /// <summary>
    /// Each call builds a new helper on a fresh context, wired to the given Services, so a test can
    /// read that Services' Log afterwards.
    /// </summary>
    private BaseCommonHelper Helper(Services services) =>
        new(fixture.CreateContext(), services.ExternalLogger, services.ErrorLogger, services.HttpContextAccessor);

    /// <summary>
    /// Writes and saves one settings row in its own short-lived context before the helper is built,
    /// so the helper's separate context reads committed data.
    /// </summary>
    private void AddConfig(int clinicId, ClinicConfigTypeEnum type, string json)
    {
        using var db = fixture.CreateContext();
        db.ClinicConfigs.Add(new ClinicConfig { ClinicId = clinicId, TypeId = type, Json = json });
        db.SaveChanges();
    }

    /// <summary>
    /// User settings rows are always written with the General type, the only type these tests read
    /// back.
    /// </summary>
    private void AddUserConfig(string userId, string json)
    {
        using var db = fixture.CreateContext();
        db.ClinicUserConfigs.Add(new ClinicUserConfig { ClinicUserId = userId, TypeId = ClinicUserConfigTypeEnum.General, Json = json });
        db.SaveChanges();
    }

    [Fact]
    public async Task Settings_are_read_from_their_json_rows_and_a_missing_row_is_an_error()
    {
        var clinicId = DatabaseFixture.NewClinicId();
        // Deriving the user id from the fresh clinic id keeps it unique across tests.
        var userId = $"user-{clinicId}";
        AddConfig(clinicId, ClinicConfigTypeEnum.General, """{"HolderName":"bucket-a","DayStartHour":4}""");
        AddUserConfig(userId, """{"EnableBookCustomPackage":true}""");
        var helper = Helper(new Services());

        Assert.Equal("bucket-a", (await helper.ClinicConfig<GeneralConfig>(clinicId, ClinicConfigTypeEnum.General)).HolderName);
        Assert.Equal(4, helper.ClinicConfigSync<GeneralConfig>(clinicId, ClinicConfigTypeEnum.General).DayStartHour);
        Assert.True((await helper.ClinicUserConfig<GeneralUserConfig>(userId, ClinicUserConfigTypeEnum.General)).EnableBookCustomPackage);
        Assert.True(helper.ClinicUserConfigSync<GeneralUserConfig>(userId, ClinicUserConfigTypeEnum.General).EnableBookCustomPackage);

        // This clinic has only a General row, so asking for OperationRecord throws; a clinic id
        // with no rows at all throws too.
        Assert.Equal("Error in Clinic Config", (await Assert.ThrowsAsync<Exception>(
            () => helper.ClinicConfig<GeneralConfig>(clinicId, ClinicConfigTypeEnum.OperationRecord))).Message);
        Assert.Throws<Exception>(() => helper.ClinicConfigSync<GeneralConfig>(clinicId + 1000, ClinicConfigTypeEnum.General));
        Assert.Equal("Error in ClinicUser Config", (await Assert.ThrowsAsync<Exception>(
            () => helper.ClinicUserConfig<GeneralUserConfig>("nobody", ClinicUserConfigTypeEnum.General))).Message);
        Assert.Throws<Exception>(() => helper.ClinicUserConfigSync<GeneralUserConfig>("nobody", ClinicUserConfigTypeEnum.General));
    }

    [Fact]
    public async Task Custom_packages_need_the_clinic_switch_first_then_the_users()
    {
        var clinicOff = DatabaseFixture.NewClinicId();
        var clinicOn = DatabaseFixture.NewClinicId();
        // The clinic's switch lives in its OperationRecord row, while each user's switch lives in
        // their General user row.
        AddConfig(clinicOff, ClinicConfigTypeEnum.OperationRecord, """{"EnableBookCustomPackage":false}""");
        AddConfig(clinicOn, ClinicConfigTypeEnum.OperationRecord, """{"EnableBookCustomPackage":true}""");
        AddUserConfig($"off-{clinicOn}", """{"EnableBookCustomPackage":false}""");
        AddUserConfig($"on-{clinicOn}", """{"EnableBookCustomPackage":true}""");
        var helper = Helper(new Services());

        // The clinic is off and so is the user, yet the clinic message is the one thrown, so the
        // clinic switch is checked first.
        var clinicError = await Assert.ThrowsAsync<Exception>(() => helper.AssertBookCustomPackageEnabledAsync(clinicOff, $"off-{clinicOn}"));
        Assert.Equal("Book custom package is not enabled for this clinic.", clinicError.Message);
        var userError = await Assert.ThrowsAsync<Exception>(() => helper.AssertBookCustomPackageEnabledAsync(clinicOn, $"off-{clinicOn}"));
        Assert.Equal("Book custom package is not enabled for this user.", userError.Message);
        // Passes without throwing only when both the clinic and the user switches are on.
        await helper.AssertBookCustomPackageEnabledAsync(clinicOn, $"on-{clinicOn}");
    }

    [Fact]
    public void The_storage_holder_is_the_clinics_and_an_empty_one_is_an_error()
    {
        var clinicId = DatabaseFixture.NewClinicId();
        var emptyClinicId = DatabaseFixture.NewClinicId();
        AddConfig(clinicId, ClinicConfigTypeEnum.General, """{"HolderName":"clinic-files"}""");
        // A holder name of a single space counts as empty and yields "Settings are incomplete."
        AddConfig(emptyClinicId, ClinicConfigTypeEnum.General, """{"HolderName":" "}""");
        var helper = Helper(new Services());

        // Returns the holder name string directly, not a task.
        Assert.Equal("clinic-files", helper.GetProviderSettingsAsync(clinicId));
        Assert.Equal("Settings are incomplete.", Assert.Throws<Exception>(() => helper.GetProviderSettingsAsync(emptyClinicId)).Message);
    }

    [Fact]
    public async Task The_day_start_hour_falls_back_to_midnight_when_out_of_range_or_missing()
    {
        var set = DatabaseFixture.NewClinicId();
        var outOfRange = DatabaseFixture.NewClinicId();
        var malformed = DatabaseFixture.NewClinicId();
        AddConfig(set, ClinicConfigTypeEnum.General, """{"DayStartHour":6}""");
        // An hour of 24 is past the last hour of a day, and both forms answer 0.
        AddConfig(outOfRange, ClinicConfigTypeEnum.General, """{"DayStartHour":24}""");
        // Unparsable JSON also yields 0 rather than an exception, and so does a clinic with no
        // General row at all.
        AddConfig(malformed, ClinicConfigTypeEnum.General, "{not json");
        var helper = Helper(new Services());

        Assert.Equal(6, await helper.GetClinicDayStartHour(set));
        Assert.Equal(6, helper.GetClinicDayStartHourSync(set));
        Assert.Equal(0, await helper.GetClinicDayStartHour(outOfRange));
        Assert.Equal(0, helper.GetClinicDayStartHourSync(outOfRange));
        Assert.Equal(0, await helper.GetClinicDayStartHour(malformed));
        Assert.Equal(0, helper.GetClinicDayStartHourSync(DatabaseFixture.NewClinicId()));
    }

    [Fact]
    public async Task The_branch_clock_follows_its_utc_offset_and_falls_back_to_utc()
    {
        var clinicId = DatabaseFixture.NewClinicId();
        using var db = fixture.CreateContext();
        var plus = new ClinicBranch { ClinicId = clinicId, Name = "plus", UtcOffset = "+03:00" };
        var minus = new ClinicBranch { ClinicId = clinicId, Name = "minus", UtcOffset = "-02:30" };
        // A deleted branch and an offset that does not parse both fall back to UTC.
        var deleted = new ClinicBranch { ClinicId = clinicId, Name = "deleted", UtcOffset = "+05:00", IsDeleted = true };
        var garbled = new ClinicBranch { ClinicId = clinicId, Name = "garbled", UtcOffset = "three hours" };
        db.ClinicBranches.AddRange(plus, minus, deleted, garbled);
        db.SaveChanges();
        var helper = Helper(new Services());

        // The helper reads its clock before Near reads DateTime.UtcNow, so the difference is
        // slightly negative; the window allows 5 seconds behind and 1 ahead.
        void Near(TimeSpan offset, DateTime local) =>
            Assert.InRange(local - DateTime.UtcNow.Add(offset), TimeSpan.FromSeconds(-5), TimeSpan.FromSeconds(1));
        Near(TimeSpan.FromHours(3), await helper.GetClinicLocalNow(plus.ClinicBranchId));
        // "-02:30" is minus 150 minutes.
        Near(TimeSpan.FromMinutes(-150), await helper.GetClinicLocalNow(minus.ClinicBranchId));
        Near(TimeSpan.Zero, await helper.GetClinicLocalNow(deleted.ClinicBranchId));
        Near(TimeSpan.Zero, await helper.GetClinicLocalNow(garbled.ClinicBranchId));

        // Today's business day at that branch holds its wall clock, from the day-start hour on.
        AddConfig(clinicId, ClinicConfigTypeEnum.General, """{"DayStartHour":5}""");
        // With start hour 5 and the branch at +03:00, the range begins at 05:00 and spans one day
        // less one tick. It must hold the branch's current wall clock, with 5 seconds of slack
        // because localNow is read after the call.
        var (from, to) = await helper.GetBusinessDayToday(clinicId, plus.ClinicBranchId);
        var localNow = DateTime.UtcNow.AddHours(3);
        Assert.Equal(5, from.Hour);
        Assert.Equal(TimeSpan.FromDays(1) - TimeSpan.FromTicks(1), to - from);
        Assert.InRange(localNow, from, to.AddSeconds(5));
    }

    [Fact]
    public void A_business_day_range_runs_from_the_start_hour_to_just_before_the_next()
    {
        // Worked example with start hour 3: from 17:00 on June 1 drops to that date plus 3 hours,
        // 03:00 June 1. To June 3 runs through the start of the next business day, 03:00 June 4
        // minus one tick.
        var (from, to) = BaseCommonHelper.ToBusinessDayRange(new DateTime(2025, 6, 1, 17, 0, 0), new DateTime(2025, 6, 3), 3);
        Assert.Equal(new DateTime(2025, 6, 1, 3, 0, 0), from);
        Assert.Equal(new DateTime(2025, 6, 4, 3, 0, 0).AddTicks(-1), to);

        // A null from stays null. An hour of 30 makes the range end at plain calendar midnight,
        // June 4 minus one tick, as an hour of 0 would.
        var (openFrom, calendarTo) = BaseCommonHelper.ToBusinessDayRange(null, new DateTime(2025, 6, 3), 30);
        Assert.Null(openFrom);
        Assert.Equal(new DateTime(2025, 6, 4).AddTicks(-1), calendarTo);
    }

    [Fact]
    public void Search_names_fold_spelling_variants()
    {
        // The hamza-topped alef folds to a bare alef and the space is dropped.
        Assert.Equal("احمدعلي", BaseCommonHelper.SearchName("أحمد علي"));
        // The two spellings of the name fold to the same key.
        Assert.Equal(BaseCommonHelper.SearchName("فاطمة"), BaseCommonHelper.SearchName("فاطمه"));
        // Latin text is lower-cased and brackets and spaces are stripped; an empty name gives
        // null.
        Assert.Equal("monax", BaseCommonHelper.SearchName("Mona [X]"));
        Assert.Null(BaseCommonHelper.SearchName(""));
    }

    [Fact]
    public async Task Errors_are_logged_with_their_request_and_skipped_outside_one()
    {
        // A DefaultHttpContext supplies the method and path that the logged line must include.
        var request = new DefaultHttpContext();
        request.Request.Method = "POST";
        request.Request.Path = "/bookings/insert";
        var inRequest = new Services(request);
        await Helper(inRequest).LogError(new InvalidOperationException("boom"), new { BookingId = 7 });
        Assert.Contains(inRequest.Log, l => l.Contains("POST /bookings/insert") && l.Contains("boom"));

        var outside = new Services();
        // Without an HTTP context the error is not logged at all.
        await Helper(outside).LogError(new InvalidOperationException("boom"));
        Assert.Empty(outside.Log);
    }
}
