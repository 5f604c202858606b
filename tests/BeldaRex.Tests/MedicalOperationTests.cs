using AutoMapper;
using BeldaRex.MedicalOperationSection;
using BeldaRex.MedicalOperationSection.CosmeticSection;
using BeldaRex.MedicalOperationSection.InjectionMap;
using DraleTecCore.Enums;
using DraleTecCore.Enums.Table;
using DraleTecCore.Models.MedicalOperationSection;
using DraleTecCore.Models.MedicalOperationSection.CosmeticSection;
using DraleTecCore.Models.MedicalOperationSection.InjectionMap;
using DraleTecModel;
using DraleTecModel.ClinicUserSection;
using DraleTecModel.MedicalOperationSection;
using DraleTecModel.MedicalOperationSection.CosmeticSection;
using DraleTecModel.MedicalOperationSection.InjectionMap;
using DraleTecModel.MedicalStaffSection;
using DraleTecModel.PatientSection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace BeldaRex.Tests;

public class MedicalOperationTests(DatabaseFixture fixture) : IClassFixture<DatabaseFixture>
{
    private readonly Services services = new();

    private MedicalOperationCommonHelper Helper(DraleTecContext db) =>
        new(db, services.ExternalLogger, services.ErrorLogger, services.HttpContextAccessor);

    // A fresh clinic with one patient and two doctors.
    private static async Task<(int Clinic, int Patient, int Doctor1, int Doctor2)> NewClinic(DraleTecContext db)
    {
        var clinic = DatabaseFixture.NewClinicId();
        var patient = new Patient { ClinicId = clinic, Code = 1, FirstName = "Mona", FullName = "Mona Adel" };
        var d1 = new Doctor { ClinicId = clinic, Code = 1, Name = "Dr Sami" };
        var d2 = new Doctor { ClinicId = clinic, Code = 2, Name = "Dr Hala" };
        db.AddRange(patient, d1, d2);
        await db.SaveChangesAsync();
        return (clinic, patient.PatientId, d1.DoctorId, d2.DoctorId);
    }

    private Task<MedicalOperation> Insert(DraleTecContext db, (int Clinic, int Patient, int Doctor1, int Doctor2) c, DateTime date,
        MedicalOperationTypeEnum type = MedicalOperationTypeEnum.Medical, int branch = 1, string user = "u1") =>
        Helper(db).InsertMedicalOperation(new MedicalOperation { PatientId = c.Patient, DoctorId = c.Doctor1, ClinicBranchId = branch, OperationDate = date },
            type, UserTypeEnum.ClinicUser, c.Clinic, user);

    [Fact]
    public async Task InsertMedicalOperation()
    {
        using var db = fixture.CreateContext();
        var c = await NewClinic(db);
        var first = await Insert(db, c, new DateTime(2025, 3, 1), branch: 4);
        var second = await Insert(db, c, new DateTime(2025, 3, 2), MedicalOperationTypeEnum.Obesity);

        Assert.Equal((1, 2), (first.Code, second.Code));
        Assert.Equal((int)MedicalOperationTypeEnum.Obesity, second.MedicalOperationTypeId);
        Assert.Equal((c.Clinic, "u1", UserTypeEnum.ClinicUser), (first.ClinicId, first.CreatedId, first.CreatedByType));
        Assert.Equal(new[] { (first.MedicalOperationId, c.Doctor1, 1), (second.MedicalOperationId, c.Doctor1, 2) },
            db.MedicalOperationDoctorLogs.Where(l => l.ClinicId == c.Clinic).OrderBy(l => l.Code).AsEnumerable().Select(l => (l.MedicalOperationId, l.DoctorId, l.Code)));
        // The branch log counts its own codes, not the doctor log's.
        Assert.Equal(new[] { (first.MedicalOperationId, 4, 1), (second.MedicalOperationId, 1, 2) },
            db.MedicalOperationClinicBranchLogs.Where(l => l.ClinicId == c.Clinic).OrderBy(l => l.Code).AsEnumerable().Select(l => (l.MedicalOperationId, l.ClinicBranchId, l.Code)));
    }

    [Fact]
    public async Task EditMedicalOperation()
    {
        using var db = fixture.CreateContext();
        var c = await NewClinic(db);
        var op = await Insert(db, c, new DateTime(2025, 3, 1));
        var id = op.MedicalOperationId;
        await Helper(db).EditMedicalOperation(new MedicalOperationViewModel { MedicalOperationId = id, OperationDate = new DateTime(2025, 3, 5),
            Complaint = "cough", Diagnosis = "flu", Treatment = "rest", Notes = "n", DoctorId = c.Doctor2, ClinicBranchId = 2 }, UserTypeEnum.DoctorUser, c.Clinic, "u2");

        using var check = fixture.CreateContext();
        var saved = check.MedicalOperations.Single(s => s.MedicalOperationId == id);
        Assert.Equal((new DateTime(2025, 3, 5), "cough", "flu", "rest", "n", c.Doctor2, 2, "u2", UserTypeEnum.DoctorUser),
            (saved.OperationDate, saved.Complaint, saved.Diagnosis, saved.Treatment, saved.Notes, saved.DoctorId, saved.ClinicBranchId, saved.ModifiedId, saved.ModifiedByType));
        Assert.Equal(new[] { c.Doctor1, c.Doctor2 }, check.MedicalOperationDoctorLogs.Where(l => l.MedicalOperationId == id).OrderBy(l => l.Code).Select(l => l.DoctorId));
        Assert.Equal(new[] { 1, 2 }, check.MedicalOperationClinicBranchLogs.Where(l => l.MedicalOperationId == id).OrderBy(l => l.Code).Select(l => l.ClinicBranchId));

        // No doctor keeps the doctor; an unchanged doctor and branch log nothing.
        await Helper(db).EditMedicalOperation(new() { MedicalOperationId = id, OperationDate = saved.OperationDate, Complaint = "cough", ClinicBranchId = 2 }, UserTypeEnum.DoctorUser, c.Clinic, "u2");
        Assert.Equal(c.Doctor2, check.MedicalOperations.AsNoTracking().Single(s => s.MedicalOperationId == id).DoctorId);
        Assert.Equal((2, 2), (check.MedicalOperationDoctorLogs.Count(l => l.MedicalOperationId == id), check.MedicalOperationClinicBranchLogs.Count(l => l.MedicalOperationId == id)));

        var other = await NewClinic(db);
        await Assert.ThrowsAsync<Exception>(() => Helper(db).EditMedicalOperation(new() { MedicalOperationId = id, Complaint = "x" }, UserTypeEnum.ClinicUser, other.Clinic, "u3"));
        Assert.Equal("cough", check.MedicalOperations.AsNoTracking().Single(s => s.MedicalOperationId == id).Complaint);
    }

    [Fact]
    public async Task CheckPreviousMedicalOperation()
    {
        using var db = fixture.CreateContext();
        var c = await NewClinic(db);
        await Insert(db, c, new DateTime(2025, 1, 1));
        var latest = await Insert(db, c, new DateTime(2025, 2, 1));
        await Insert(db, c, new DateTime(2025, 3, 1), MedicalOperationTypeEnum.Obstetrics);

        var found = JObject.FromObject(await Helper(db).CheckPreviousMedicalOperation((int)MedicalOperationTypeEnum.Medical, c.Patient, c.Clinic));
        Assert.Equal(latest.MedicalOperationId, (int)found["MedicalOperationId"]);
        Assert.Null(await Helper(db).CheckPreviousMedicalOperation((int)MedicalOperationTypeEnum.Infertility, c.Patient, c.Clinic));
    }

    [Fact]
    public async Task Search()
    {
        using var db = fixture.CreateContext();
        var c = await NewClinic(db);
        var otherPatient = new Patient { ClinicId = c.Clinic, Code = 2, FirstName = "Ali", FullName = "Ali Omar" };
        db.AddRange(otherPatient, new ClinicUser { Id = $"a{c.Clinic}", ClinicId = c.Clinic, Name = "Desk Nour" }, new ClinicUser { Id = $"b{c.Clinic}", ClinicId = c.Clinic, Name = "Desk Omar" });
        await db.SaveChangesAsync();
        var first = await Insert(db, c, new DateTime(2025, 3, 3, 8, 0, 0), user: $"a{c.Clinic}");
        var last = await Insert(db, c, new DateTime(2025, 3, 5, 18, 0, 0), user: $"a{c.Clinic}");
        await Insert(db, c, new DateTime(2025, 3, 6, 9, 0, 0));
        await Insert(db, c with { Doctor1 = c.Doctor2 }, new DateTime(2025, 3, 4));
        await Insert(db, c with { Patient = otherPatient.PatientId }, new DateTime(2025, 3, 4));
        db.Add(new PatientFile { Code = 1, Name = "xray.png", PatientId = c.Patient, MedicalOperationId = last.MedicalOperationId });
        await Helper(db).EditMedicalOperation(new() { MedicalOperationId = last.MedicalOperationId, OperationDate = last.OperationDate, ClinicBranchId = 1 }, UserTypeEnum.ClinicUser, c.Clinic, $"b{c.Clinic}");

        var model = new MedicalOperationSearchModel { PatientId = c.Patient, DoctorId = c.Doctor1, DateFrom = new DateTime(2025, 3, 3, 10, 30, 0), DateTo = new DateTime(2025, 3, 5, 9, 0, 0) };
        var page = await Helper(db).Search(model, c.Clinic, showUser: true);
        var rows = JArray.FromObject(page.Data);
        Assert.Equal(2, page.Total);
        Assert.Equal(new[] { last.MedicalOperationId, first.MedicalOperationId }, rows.Select(r => (int)r["MedicalOperationId"]));
        Assert.Equal("xray.png", (string)rows[0]["Files"][0]["Name"]);
        Assert.Equal(("Desk Nour", "Desk Omar"), ((string)rows[0]["AuditTrail"]["CreatedByName"], (string)rows[0]["AuditTrail"]["ModifiedByName"]));

        model.Skip = 1;
        model.Take = 1;
        var second = await Helper(db).Search(model, c.Clinic);
        var row = Assert.Single(JArray.FromObject(second.Data));
        Assert.Equal((2, first.MedicalOperationId, JTokenType.Null), (second.Total, (int)row["MedicalOperationId"], row["AuditTrail"].Type));
    }

    [Fact]
    public async Task SuggestByTerm()
    {
        using var db = fixture.CreateContext();
        var c = await NewClinic(db);
        var other = DatabaseFixture.NewClinicId();
        foreach (var i in Enumerable.Range(1, 7))
            db.MedicalOperations.Add(new MedicalOperation { ClinicId = i == 7 ? other : c.Clinic, Code = i, PatientId = c.Patient, DoctorId = c.Doctor1, MedicalOperationTypeId = 1,
                OperationDate = DateTime.Today, Complaint = $"knee pain {i}", Diagnosis = i is 1 or 7 ? "pain syndrome" : "sprain", Treatment = "ice" });
        await db.SaveChangesAsync();

        var r = JObject.FromObject((await Helper(db).SuggestByTerm(new() { SearchTerm = "pain" }, c.Clinic)).Data);
        Assert.Equal(5, r["complaint"].Count());
        Assert.Equal(new[] { "pain syndrome" }, r["diagnosis"].Values<string>());
        Assert.Empty(r["treatment"]);
    }

    [Fact]
    public async Task LaserViewAndEdit()
    {
        using var db = fixture.CreateContext();
        var c = await NewClinic(db);
        var op = await Insert(db, c, new DateTime(2025, 4, 1));
        var otherOp = await Insert(db, c, new DateTime(2025, 4, 2));
        var device = new Device { ClinicId = c.Clinic, Name = "Alex Duo" };
        db.Add(device);
        await db.SaveChangesAsync();
        var laser = new MP_LaserCommonHelper(db, services.ExternalLogger, services.ErrorLogger, services.HttpContextAccessor,
            new MapperConfiguration(cfg => cfg.AddProfile<MP_LaserMappingProfile>()).CreateMapper());
        List<MP_Laser> Sessions(int opId) => db.MP_Lasers.AsNoTracking().Where(s => s.MedicalOperationId == opId).OrderBy(s => s.Code).ToList();

        await laser.Edit(new MP_LaserPageModel { Followup = [new() { Area = "legs" }] }, otherOp.MedicalOperationId, UserTypeEnum.ClinicUser, c.Clinic, "u1");
        var foreign = Sessions(otherOp.MedicalOperationId)[0].MP_LaserId;
        // Another operation's session id is a new session here, and is not deleted from there.
        await laser.Edit(new() { Followup = [new() { Area = "face", Fluence = 12.5 }, new() { MP_LaserId = foreign, Area = "arms" }] }, op.MedicalOperationId, UserTypeEnum.ClinicUser, c.Clinic, "u1");
        var added = Sessions(op.MedicalOperationId);
        Assert.Equal(new[] { (2, "face", 12.5, c.Clinic, "u1"), (3, "arms", (double?)null, c.Clinic, "u1") }, added.Select(s => (s.Code, s.Area, s.Fluence, s.ClinicId, s.CreatedId)));

        await laser.Edit(new() { Followup = [new() { MP_LaserId = added[0].MP_LaserId, Area = "neck", Power = 3, DeviceId = device.DeviceId }], Followup_Deleted = [added[1].MP_LaserId, foreign] },
            op.MedicalOperationId, UserTypeEnum.DoctorUser, c.Clinic, "u2");
        var edited = Assert.Single(Sessions(op.MedicalOperationId));
        Assert.Equal(("neck", 3.0, (double?)null, "u2", UserTypeEnum.DoctorUser), (edited.Area, edited.Power, edited.Fluence, edited.ModifiedId, edited.ModifiedByType));
        Assert.Single(Sessions(otherOp.MedicalOperationId));

        var view = JObject.FromObject(await laser.View(op.MedicalOperationId, c.Clinic));
        var followup = Assert.Single(view["Followup"]);
        Assert.Equal(("neck", "Alex Duo", "Medical", "Dr Sami", "Mona Adel"),
            ((string)followup["Area"], (string)followup["DeviceName"], (string)view["Type"]["NameEn"], (string)view["DoctorLog"][0]["Name"], (string)view["Patient"]["FullName"]));
        Assert.Null(await laser.View(op.MedicalOperationId, DatabaseFixture.NewClinicId()));
    }

    [Fact]
    public async Task GetAllZones()
    {
        using var db = fixture.CreateContext();
        db.BodyZones.Add(new BodyZone { BodyZoneId = 100, Code = "OLD", NameEn = "Old", NameAr = "قديم", SortOrder = 0, IsActive = false });
        await db.SaveChangesAsync();

        var zones = await new InjectionMapCommonHelper(db).GetAllZones();
        Assert.Equal(Enumerable.Range(1, 9), zones.Select(z => z.SortOrder));
        Assert.Equal(("FOREHEAD", "Upper face", "zone-forehead"), (zones[0].Code, zones[0].RegionGroup, zones[0].SvgPathId));
    }

    [Fact]
    public async Task InjectionMarks()
    {
        using var db = fixture.CreateContext();
        var c = await NewClinic(db);
        var op = await Insert(db, c, new DateTime(2025, 5, 1, 10, 0, 0));
        var later = await Insert(db, c, new DateTime(2025, 6, 1));
        var map = new InjectionMapCommonHelper(db);
        Task<bool> Save(int? opId, List<PatientInjectionMarkInputModel>? marks, int clinic, int patient = 0) => map.SaveMarksForMedicalOperation(
            new SavePatientInjectionMarksModel { PatientId = patient == 0 ? c.Patient : patient, MedicalOperationId = opId, Marks = marks }, clinic, "u1", UserTypeEnum.DoctorUser);

        Assert.True(await Save(op.MedicalOperationId, [new() { BodyZoneId = 1, MaterialType = 1 }, new() { BodyZoneId = 0 }, new() { BodyZoneId = 2, MaterialType = 1 }], c.Clinic));
        Assert.True(await map.SaveMarksForMedicalOperation(new() { PatientId = c.Patient, MedicalOperationId = later.MedicalOperationId, OperationDate = new DateTime(2025, 6, 2), DoctorId = c.Doctor2,
            Marks = [new() { BodyZoneId = 3, MaterialType = 1 }] }, c.Clinic, "u1", UserTypeEnum.DoctorUser));
        Assert.True(await Save(op.MedicalOperationId, [new() { BodyZoneId = 4, MaterialType = 2, Units = 1.5m, Notes = " lips " }, new() { BodyZoneId = 5, MaterialType = 1, Notes = " " }], c.Clinic));

        var marks = await map.GetMarksByMedicalOperation(op.MedicalOperationId, c.Clinic);
        Assert.Equal(new[] { ("LIPS", 4, (decimal?)1.5m, "lips", op.OperationDate, c.Doctor1), ("CHIN", 5, null, null, op.OperationDate, c.Doctor1) },
            marks.Select(m => (m.BodyZoneCode, m.Code, m.Units, m.Notes, m.OperationDate, m.DoctorId)));
        var laterMark = Assert.Single(await map.GetMarksByMedicalOperation(later.MedicalOperationId, c.Clinic));
        Assert.Equal((3, new DateTime(2025, 6, 2), c.Doctor2), (laterMark.Code, laterMark.OperationDate, laterMark.DoctorId));

        Task<List<PatientInjectionMarkViewModel>?> ByPatient(PatientInjectionMarkSearchModel m) => map.GetMarksByPatient(m, c.Clinic);
        Assert.Equal(new[] { 3, 5, 4 }, (await ByPatient(new() { PatientId = c.Patient })).Select(m => m.Code));
        Assert.Equal(new[] { 4 }, (await ByPatient(new() { PatientId = c.Patient, MaterialType = 2 })).Select(m => m.Code));
        Assert.Equal(new[] { 3 }, (await ByPatient(new() { PatientId = c.Patient, DateFrom = new DateTime(2025, 5, 15) })).Select(m => m.Code));
        Assert.Equal(new[] { 5, 4 }, (await ByPatient(new() { PatientId = c.Patient, DateTo = new DateTime(2025, 5, 15), MedicalOperationId = op.MedicalOperationId })).Select(m => m.Code));
        Assert.Null(await ByPatient(new() { PatientId = 0 }));
        Assert.Null(await map.GetMarksByMedicalOperation(0, c.Clinic));

        // Refused: no patient, no operation, another clinic's operation; nothing changes.
        Assert.False(await Save(op.MedicalOperationId, [], c.Clinic, patient: -1));
        Assert.False(await Save(null, [], c.Clinic));
        Assert.False(await Save(op.MedicalOperationId, [], DatabaseFixture.NewClinicId()));
        Assert.Equal(2, (await map.GetMarksByMedicalOperation(op.MedicalOperationId, c.Clinic)).Count);
        // An empty list clears them.
        Assert.True(await Save(op.MedicalOperationId, null, c.Clinic));
        Assert.Empty(await map.GetMarksByMedicalOperation(op.MedicalOperationId, c.Clinic));
    }

    [Fact]
    public async Task DietZones()
    {
        using var db = fixture.CreateContext();
        var c = await NewClinic(db);
        var id = (await Insert(db, c, new DateTime(2025, 5, 1))).MedicalOperationId;
        var map = new InjectionMapCommonHelper(db);

        Assert.True(await map.SaveDietZones(new() { MedicalOperationId = id, BodyZoneIds = [6, 8, 6, 0, -1] }, c.Clinic));
        Assert.Equal(new[] { 6, 8 }, (await map.GetDietZones(id, c.Clinic)).Order());
        Assert.True(await map.SaveDietZones(new() { MedicalOperationId = id, BodyZoneIds = [9] }, c.Clinic));
        Assert.Equal(new[] { 9 }, await map.GetDietZones(id, c.Clinic));

        var other = DatabaseFixture.NewClinicId();
        Assert.False(await map.SaveDietZones(new() { MedicalOperationId = id, BodyZoneIds = [7] }, other));
        Assert.False(await map.SaveDietZones(new() { MedicalOperationId = 0 }, c.Clinic));
        Assert.Empty(await map.GetDietZones(id, other));
        Assert.Null(await map.GetDietZones(0, c.Clinic));
        Assert.True(await map.SaveDietZones(new() { MedicalOperationId = id }, c.Clinic));
        Assert.Empty(await map.GetDietZones(id, c.Clinic));
    }

    private static ClinicalNoteAiParser Parser(params (string Key, string? Value)[] settings) => new(
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
        new ConfigurationBuilder().AddInMemoryCollection(settings.Select(s => KeyValuePair.Create(s.Key, s.Value))).Build());

    [Fact]
    public async Task ParseWithoutApiKey()
    {
        var parser = Parser();
        var en = await parser.ParseAsync(new() { Transcript = "Complaint: headache for 3 days\nDiagnosis: migraine\nTreatment: rest\nand fluids\nNotes: review in a week" });
        Assert.Equal(("headache for 3 days", "migraine", "rest\nand fluids", "review in a week"), (en.Complaint, en.Diagnosis, en.Treatment, en.Notes));
        var ar = await parser.ParseAsync(new() { Transcript = "شكوى: صداع\nتشخيص: صداع نصفي\nعلاج: راحة" });
        Assert.Equal(("صداع", "صداع نصفي", "راحة", (string?)null), (ar.Complaint, ar.Diagnosis, ar.Treatment, ar.Notes));
        var plain = await parser.ParseAsync(new() { Transcript = "  pain in the left knee\nNotes: since Monday " });
        Assert.Equal(("pain in the left knee\nNotes: since Monday", "since Monday"), (plain.Complaint, plain.Notes));
        await Assert.ThrowsAsync<InvalidOperationException>(() => parser.ParseAsync(new() { Transcript = " \n" }));
    }

    [Fact]
    public async Task ParseWithApiKey()
    {
        var baseUrl = Environment.GetEnvironmentVariable("BELDAREX_LOOPBACK_URL") + "/v1/";
        var r = await Parser(("Ai:ApiKey", "sk-test"), ("Ai:BaseUrl", baseUrl)).ParseAsync(new() { MedicalOperationTypeId = (int)MedicalOperationTypeEnum.Infertility,
            Transcript = "Patient complains of irregular cycles. Diagnosed with PCOS. Prescribed metformin 500mg. Age=29 lmp=2025-05-01 smoker=yes. Review in a month." });
        Assert.Equal(("Patient complains of irregular cycles", "Diagnosed with PCOS", "Prescribed metformin 500mg", "Review in a month"), (r.Complaint, r.Diagnosis, r.Treatment, r.Notes));
        Assert.Equal(new Dictionary<string, object?> { ["age"] = 29L, ["lmp"] = "2025-05-01" }, r.TypeFields);

        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => Parser(("Ai:ApiKey", "sk-test"), ("Ai:BaseUrl", baseUrl), ("Ai:Model", "no-such-model"))
            .ParseAsync(new() { Transcript = "cough" }));
        Assert.StartsWith("AI provider error (404)", e.Message);
    }
}
