/*
 * Integration tests that run the medical-operation helpers against a database context from
 * DatabaseFixture. They cover inserting and editing operations with their doctor and branch logs,
 * finding a patient's previous operation, search and term suggestions, laser follow-up sessions,
 * injection-map zones and marks, diet zones, and the clinical-note parser with and without an API
 * key. Each test starts from NewClinic's new clinic id and filters its checks by it, so rows left
 * by other tests in the shared database stay out of its results. One context per test is shared by
 * the helpers and the assertions, so some reads clear the change tracker or use AsNoTracking to
 * see what was actually saved.
 */
using AutoMapper;
using BeldaRex.MedicalOperationSection;
using BeldaRex.MedicalOperationSection.CosmeticSection;
using BeldaRex.MedicalOperationSection.InjectionMap;
using DraleTecCore.Models.MedicalOperationSection;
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
using U = DraleTecCore.Enums.UserTypeEnum;
using T = DraleTecCore.Enums.Table.MedicalOperationTypeEnum;
using Clinic = (int Id, int Patient, int Doctor1, int Doctor2);

namespace BeldaRex.Tests;

/// <summary>
/// xUnit builds a new instance for every test, so each test gets its own Services and context, and
/// Dispose releases that context afterwards.
/// </summary>
public class MedicalOperationTests(DatabaseFixture fixture) : IClassFixture<DatabaseFixture>, IDisposable
{
    private readonly Services s = new();
    private readonly DraleTecContext db = fixture.CreateContext();

    public void Dispose() => db.Dispose();

    /// <summary>
    /// A new helper is built on each access over the same context, so the only thing carried from
    /// one call to the next is what the context tracks or has saved.
    /// </summary>
    private MedicalOperationCommonHelper Helper => new(db, s.ExternalLogger, s.ErrorLogger, s.HttpContextAccessor);

    /// <summary>
    /// Every time is in one fixed year and on the hour; Search adds minutes where it needs a time
    /// between hours.
    /// </summary>
    private static DateTime D(int month, int day, int hour = 0) => new(2025, month, day, hour, 0, 0);

    // A fresh clinic with one patient and two doctors.
    private async Task<Clinic> NewClinic()
    {
        var id = DatabaseFixture.NewClinicId();
        var patient = new Patient { ClinicId = id, Code = 1, FirstName = "Mona", FullName = "Mona Adel" };
        var d1 = new Doctor { ClinicId = id, Code = 1, Name = "Dr Sami" };
        var d2 = new Doctor { ClinicId = id, Code = 2, Name = "Dr Hala" };
        db.AddRange(patient, d1, d2);
        await db.SaveChangesAsync();
        // The keys are read after the save, once the context has filled in the generated ids.
        return (id, patient.PatientId, d1.DoctorId, d2.DoctorId);
    }

    /// <summary>
    /// Defaults are the first doctor, branch 1, the Medical type and user "u1" acting as a clinic
    /// user; tests change only what they check.
    /// </summary>
    private Task<MedicalOperation> Insert(Clinic c, DateTime date, T type = T.Medical, int branch = 1, string user = "u1") =>
        Helper.InsertMedicalOperation(new() { PatientId = c.Patient, DoctorId = c.Doctor1, ClinicBranchId = branch, OperationDate = date }, type, U.ClinicUser, c.Id, user);

    [Fact]
    public async Task InsertMedicalOperation()
    {
        var c = await NewClinic();
        var first = await Insert(c, D(3, 1), branch: 4);
        var second = await Insert(c, D(3, 2), T.Obesity);

        // Codes count per clinic from 1 in insert order, and the stored type id is the one passed
        // in, asserted as 3 for Obesity.
        Assert.Equal((1, 2, 3), (first.Code, second.Code, second.MedicalOperationTypeId));
        Assert.Equal((c.Id, "u1", U.ClinicUser), (first.ClinicId, first.CreatedId, first.CreatedByType));
        var ids = new[] { first.MedicalOperationId, second.MedicalOperationId };
        // Each insert writes one doctor log, shown as "operation:doctor:code" and numbered per
        // clinic in insert order.
        Assert.Equal(new[] { $"{ids[0]}:{c.Doctor1}:1", $"{ids[1]}:{c.Doctor1}:2" },
            db.MedicalOperationDoctorLogs.Where(l => l.ClinicId == c.Id).OrderBy(l => l.Code).Select(l => $"{l.MedicalOperationId}:{l.DoctorId}:{l.Code}"));
        // The branch log counts its own codes, not the doctor log's.
        Assert.Equal(new[] { $"{ids[0]}:4:1", $"{ids[1]}:1:2" },
            db.MedicalOperationClinicBranchLogs.Where(l => l.ClinicId == c.Id).OrderBy(l => l.Code).Select(l => $"{l.MedicalOperationId}:{l.ClinicBranchId}:{l.Code}"));
    }

    [Fact]
    public async Task EditMedicalOperation()
    {
        var c = await NewClinic();
        var id = (await Insert(c, D(3, 1))).MedicalOperationId;
        // The first edit changes every text field, moves the operation to the second doctor and
        // branch 2, and records "u2" as a doctor user.
        var model = new MedicalOperationViewModel { MedicalOperationId = id, OperationDate = D(3, 5), Complaint = "cough", Diagnosis = "flu", Treatment = "rest", Notes = "n", DoctorId = c.Doctor2, ClinicBranchId = 2 };
        await Helper.EditMedicalOperation(model, U.DoctorUser, c.Id, "u2");
        // No doctor keeps the doctor; an unchanged doctor and branch log nothing.
        model.DoctorId = null;
        await Helper.EditMedicalOperation(model, U.DoctorUser, c.Id, "u2");
        // A clinic id 1000 past this one does not own the operation, so the edit must throw
        // exactly Exception; the final read shows no "u3" change landed.
        await Assert.ThrowsAsync<Exception>(() => Helper.EditMedicalOperation(new() { MedicalOperationId = id, Complaint = "x" }, U.ClinicUser, c.Id + 1000, "u3"));

        // Clearing the tracker makes the next query read from the database instead of returning
        // the entity the helper modified in memory.
        db.ChangeTracker.Clear();
        var op = db.MedicalOperations.Single(o => o.MedicalOperationId == id);
        Assert.Equal((D(3, 5), "cough", "flu", "rest", "n", c.Doctor2, 2, "u2", U.DoctorUser),
            (op.OperationDate, op.Complaint, op.Diagnosis, op.Treatment, op.Notes, op.DoctorId, op.ClinicBranchId, op.ModifiedId, op.ModifiedByType));
        // Two doctor entries: the insert's first doctor and the switch to the second; the edit
        // with a null doctor adds none.
        Assert.Equal(new[] { c.Doctor1, c.Doctor2 }, db.MedicalOperationDoctorLogs.Where(l => l.MedicalOperationId == id).OrderBy(l => l.Code).Select(l => l.DoctorId));
        Assert.Equal(new[] { 1, 2 }, db.MedicalOperationClinicBranchLogs.Where(l => l.MedicalOperationId == id).OrderBy(l => l.Code).Select(l => l.ClinicBranchId));
    }

    [Fact]
    public async Task CheckPreviousMedicalOperation()
    {
        var c = await NewClinic();
        await Insert(c, D(1, 1));
        var latest = await Insert(c, D(2, 1));
        await Insert(c, D(3, 1), T.Obstetrics);

        // The result's type is not fixed, so it is serialised to read MedicalOperationId. Type 1
        // returns the later of the two default-type operations and skips the even later Obstetrics
        // one, while type 4 matches nothing and gives null.
        Assert.Equal(latest.MedicalOperationId, (int)JObject.FromObject(await Helper.CheckPreviousMedicalOperation(1, c.Patient, c.Id))["MedicalOperationId"]);
        Assert.Null(await Helper.CheckPreviousMedicalOperation(4, c.Patient, c.Id));
    }

    [Fact]
    public async Task Search()
    {
        var c = await NewClinic();
        var other = new Patient { ClinicId = c.Id, Code = 2, FirstName = "Ali", FullName = "Ali Omar" };
        // The user ids contain the clinic id so tests adding users to the shared database don't
        // collide.
        db.AddRange(other, new ClinicUser { Id = $"a{c.Id}", Name = "Desk Nour" }, new ClinicUser { Id = $"b{c.Id}", Name = "Desk Omar" });
        await db.SaveChangesAsync();
        var first = await Insert(c, D(3, 3, 8), user: $"a{c.Id}");
        var last = await Insert(c, D(3, 5, 18), user: $"a{c.Id}");
        // This insert and the next two are decoys: one lies after the date range, one has the
        // other doctor and one has the other patient.
        await Insert(c, D(3, 6, 9));
        await Insert(c with { Doctor1 = c.Doctor2 }, D(3, 4));
        await Insert(c with { Patient = other.PatientId }, D(3, 4));
        // The file is only added to the shared context here; it is linked to the last matching
        // operation so that row's Files list can be checked.
        db.Add(new PatientFile { Code = 1, Name = "xray.png", PatientId = c.Patient, MedicalOperationId = last.MedicalOperationId });
        // The edit is made by the second user, so the row's created-by and modified-by names
        // differ.
        await Helper.EditMedicalOperation(new() { MedicalOperationId = last.MedicalOperationId, OperationDate = last.OperationDate, ClinicBranchId = 1 }, U.ClinicUser, c.Id, $"b{c.Id}");

        // Whole days: 10:30 on the 3rd takes in 08:00, 09:00 on the 5th takes in 18:00.
        var model = new MedicalOperationSearchModel { PatientId = c.Patient, DoctorId = c.Doctor1, DateFrom = D(3, 3, 10).AddMinutes(30), DateTo = D(3, 5, 9) };
        // showUser fills AuditTrail with user names; the paged call below leaves it out and
        // AuditTrail comes back null.
        var page = await Helper.Search(model, c.Id, showUser: true);
        var rows = JArray.FromObject(page.Data);
        Assert.Equal(2, page.Total);
        // Rows are newest first: the 18:00 one on the later day comes before the 08:00 one.
        Assert.Equal(new[] { last.MedicalOperationId, first.MedicalOperationId }, rows.Select(r => (int)r["MedicalOperationId"]));
        Assert.Equal(("xray.png", "Desk Nour", "Desk Omar"),
            ((string)rows[0]["Files"][0]["Name"], (string)rows[0].SelectToken("AuditTrail.CreatedByName"), (string)rows[0].SelectToken("AuditTrail.ModifiedByName")));

        (model.Skip, model.Take) = (1, 1);
        var second = await Helper.Search(model, c.Id);
        var row = Assert.Single(JArray.FromObject(second.Data));
        Assert.Equal((2, first.MedicalOperationId, JTokenType.Null), (second.Total, (int)row["MedicalOperationId"], row["AuditTrail"].Type));
    }

    [Fact]
    public async Task SuggestByTerm()
    {
        var c = await NewClinic();
        // Seven operations: six in this clinic and one (i == 7) in another clinic; only i 1 and 7
        // have the "pain syndrome" diagnosis.
        foreach (var i in Enumerable.Range(1, 7))
            db.Add(new MedicalOperation { ClinicId = i == 7 ? c.Id + 1000 : c.Id, Code = i, PatientId = c.Patient, DoctorId = c.Doctor1, MedicalOperationTypeId = 1,
                Complaint = $"knee pain {i}", Diagnosis = i is 1 or 7 ? "pain syndrome" : "sprain", Treatment = "ice" });
        await db.SaveChangesAsync();

        var r = JObject.FromObject((await Helper.SuggestByTerm(new() { SearchTerm = "pain" }, c.Id)).Data);
        // All six of this clinic's complaints contain "pain" but five come back. The diagnosis
        // "pain syndrome" appears once, because its copy in the other clinic is excluded, and no
        // treatment matches.
        Assert.Equal((5, "pain syndrome", 0), (r["complaint"].Count(), (string)Assert.Single(r["diagnosis"]), r["treatment"].Count()));
    }

    [Fact]
    public async Task LaserViewAndEdit()
    {
        var c = await NewClinic();
        var op = (await Insert(c, D(4, 1))).MedicalOperationId;
        var otherOp = (await Insert(c, D(4, 2))).MedicalOperationId;
        var device = new Device { ClinicId = c.Id, Name = "Alex Duo" };
        db.Add(device);
        await db.SaveChangesAsync();
        // The laser helper gets a mapper built only from MP_LaserMappingProfile.
        var laser = new MP_LaserCommonHelper(db, s.ExternalLogger, s.ErrorLogger, s.HttpContextAccessor,
            new MapperConfiguration(cfg => cfg.AddProfile<MP_LaserMappingProfile>()).CreateMapper());
        // AsNoTracking makes each call show the saved rows rather than the entities tracked in the
        // shared context.
        List<MP_Laser> Sessions(int id) => db.MP_Lasers.AsNoTracking().Where(l => l.MedicalOperationId == id).OrderBy(l => l.Code).ToList();

        // Gives the other operation one session, code 1, whose id is reused below.
        await laser.Edit(new() { Followup = [new() { Area = "legs" }] }, otherOp, U.ClinicUser, c.Id, "u1");
        var foreign = Sessions(otherOp)[0].MP_LaserId;
        // Another operation's session id is a new session here, and is not deleted from there.
        await laser.Edit(new() { Followup = [new() { Area = "face", Fluence = 12.5 }, new() { MP_LaserId = foreign, Area = "arms" }] }, op, U.ClinicUser, c.Id, "u1");
        var added = Sessions(op);
        // Codes 2 and 3 follow the other operation's session, so laser codes count per clinic. The
        // reused id comes back as a new "arms" session with none of the original's values.
        Assert.Equal(new[] { (2, "face", 12.5, "u1"), (3, "arms", (double?)null, "u1") }, added.Select(l => (l.Code, l.Area, l.Fluence, l.CreatedId)));

        // The kept session is sent without Fluence, and the delete list names both the second
        // session and the other operation's session.
        await laser.Edit(new() { Followup = [new() { MP_LaserId = added[0].MP_LaserId, Area = "neck", DeviceId = device.DeviceId }], Followup_Deleted = [added[1].MP_LaserId, foreign] },
            op, U.DoctorUser, c.Id, "u2");
        var edited = Assert.Single(Sessions(op));
        // Fluence is cleared to null and the modifier is recorded, while the other operation still
        // has its one session.
        Assert.Equal(("neck", (double?)null, "u2", U.DoctorUser, 1), (edited.Area, edited.Fluence, edited.ModifiedId, edited.ModifiedByType, Sessions(otherOp).Count));

        var view = JObject.FromObject(await laser.View(op, c.Id));
        // View adds the device's name to each session, the type's English name and the doctor
        // log's names.
        Assert.Equal(("neck", "Alex Duo", "Medical", "Dr Sami"), ((string)view["Followup"].Single()["Area"], (string)view["Followup"][0]["DeviceName"],
            (string)view["Type"]["NameEn"], (string)view["DoctorLog"].Single()["Name"]));
        // Another clinic's id gives null instead of an error.
        Assert.Null(await laser.View(op, c.Id + 1000));
    }

    [Fact]
    public async Task GetAllZones()
    {
        // An inactive zone with sort order 0; it must not appear in the list.
        db.BodyZones.Add(new BodyZone { BodyZoneId = 100, Code = "OLD", NameEn = "Old", NameAr = "قديم", SortOrder = 0, IsActive = false });
        await db.SaveChangesAsync();

        var zones = await new InjectionMapCommonHelper(db).GetAllZones();
        // Only active zones come back, ordered by SortOrder from 1 to 9.
        Assert.Equal(Enumerable.Range(1, 9), zones.Select(z => z.SortOrder));
        Assert.Equal(("FOREHEAD", "Upper face", "zone-forehead"), (zones[0].Code, zones[0].RegionGroup, zones[0].SvgPathId));
    }

    [Fact]
    public async Task InjectionMarks()
    {
        var c = await NewClinic();
        var op = await Insert(c, D(5, 1, 10));
        var later = (await Insert(c, D(6, 1))).MedicalOperationId;
        var (map, id, p) = (new InjectionMapCommonHelper(db), op.MedicalOperationId, c.Patient);
        Task<bool> Save(SavePatientInjectionMarksModel m, int clinic) => map.SaveMarksForMedicalOperation(m, clinic, "u1", U.DoctorUser);
        // Each mark becomes "code zone notes MMdd HH doctor" so that code, zone, notes, date and
        // doctor are checked together.
        async Task<IEnumerable<string>> Marks(int opId) => (await map.GetMarksByMedicalOperation(opId, c.Id)).Select(m => $"{m.Code} {m.BodyZoneCode} {m.Notes} {m.OperationDate:MMdd HH} {m.DoctorId}");

        // The zone-0 mark is dropped. That is why codes end at 4 and 5: this save makes 1 and 2,
        // the next makes 3, and the replacement makes 4 and 5.
        Assert.True(await Save(new() { PatientId = p, MedicalOperationId = id, Marks = [new() { BodyZoneId = 1 }, new() { BodyZoneId = 0 }, new() { BodyZoneId = 2 }] }, c.Id));
        Assert.True(await Save(new() { PatientId = p, MedicalOperationId = later, OperationDate = D(6, 2), DoctorId = c.Doctor2, Marks = [new() { BodyZoneId = 3 }] }, c.Id));
        Assert.True(await Save(new() { PatientId = p, MedicalOperationId = id, Marks = [new() { BodyZoneId = 4, MaterialType = 2, Notes = " lips " }, new() { BodyZoneId = 5 }] }, c.Id));

        // The marks were replaced, their codes go on from the clinic's highest, date and doctor fall back to the operation's.
        Assert.Equal(new[] { $"4 LIPS lips 0501 10 {c.Doctor1}", $"5 CHIN  0501 10 {c.Doctor1}" }, await Marks(id));
        // The later operation's mark takes the date and doctor given in its save model instead of
        // the operation's.
        Assert.Equal(new[] { $"3 CROWS_FEET  0602 00 {c.Doctor2}" }, await Marks(later));

        async Task<IEnumerable<int>> Codes(PatientInjectionMarkSearchModel m) => (await map.GetMarksByPatient(m, c.Id)).Select(x => x.Code);
        // The newest operation comes first; within one operation the higher code comes first.
        Assert.Equal(new[] { 3, 5, 4 }, await Codes(new() { PatientId = p }));
        // DateFrom falls between the two operations, so only the later one's mark remains.
        Assert.Equal(new[] { 3 }, await Codes(new() { PatientId = p, DateFrom = D(5, 15) }));
        // Date, material type and operation filters combine, leaving the one lips mark.
        Assert.Equal(new[] { 4 }, await Codes(new() { PatientId = p, DateTo = D(5, 15), MaterialType = 2, MedicalOperationId = id }));
        // A zero patient or operation id gives null, not an empty list.
        Assert.Null(await map.GetMarksByPatient(new() { PatientId = 0 }, c.Id));
        Assert.Null(await map.GetMarksByMedicalOperation(0, c.Id));

        // Refused: no patient, no operation, another clinic's operation; nothing changes. An empty list clears.
        Assert.False(await Save(new() { PatientId = -1, MedicalOperationId = id }, c.Id));
        Assert.False(await Save(new() { PatientId = p }, c.Id));
        Assert.False(await Save(new() { PatientId = p, MedicalOperationId = id }, c.Id + 1000));
        // The refused saves left the two marks from the replacement save in place.
        Assert.Equal(2, (await Marks(id)).Count());
        Assert.True(await Save(new() { PatientId = p, MedicalOperationId = id }, c.Id));
        Assert.Empty(await Marks(id));
    }

    [Fact]
    public async Task DietZones()
    {
        var c = await NewClinic();
        var id = (await Insert(c, D(5, 1))).MedicalOperationId;
        var map = new InjectionMapCommonHelper(db);

        // Duplicates and ids of 0 or below are dropped, so 6 and 8 are stored.
        Assert.True(await map.SaveDietZones(new() { MedicalOperationId = id, BodyZoneIds = [6, 8, 6, 0, -1] }, c.Id));
        // Sorted before comparing because the stored order is not what is tested.
        Assert.Equal(new[] { 6, 8 }, (await map.GetDietZones(id, c.Id)).Order());
        // Saving again replaces the set with zone 9 alone.
        Assert.True(await map.SaveDietZones(new() { MedicalOperationId = id, BodyZoneIds = [9] }, c.Id));
        Assert.False(await map.SaveDietZones(new() { MedicalOperationId = id, BodyZoneIds = [7] }, c.Id + 1000));
        Assert.False(await map.SaveDietZones(new() { MedicalOperationId = 0, BodyZoneIds = [7] }, c.Id));
        Assert.Equal(new[] { 9 }, await map.GetDietZones(id, c.Id));
        // An operation id of 0 gives null.
        Assert.Null(await map.GetDietZones(0, c.Id));
    }

    /// <summary>
    /// Builds the parser with a working IHttpClientFactory and configuration taken only from the
    /// given pairs; with none, there is no Ai:ApiKey.
    /// </summary>
    private static ClinicalNoteAiParser Parser(params (string Key, string? Value)[] settings) => new(
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
        new ConfigurationBuilder().AddInMemoryCollection(settings.Select(s => KeyValuePair.Create(s.Key, s.Value))).Build());

    [Fact]
    public async Task ParseWithoutApiKey()
    {
        // Without a key, labelled lines fill the fields, and an unlabelled line joins the field
        // above it, as in "rest\nand fluids".
        var en = await Parser().ParseAsync(new() { Transcript = "Complaint: headache for 3 days\nDiagnosis: migraine\nTreatment: rest\nand fluids\nNotes: review in a week" });
        Assert.Equal(("headache for 3 days", "migraine", "rest\nand fluids", "review in a week"), (en.Complaint, en.Diagnosis, en.Treatment, en.Notes));
        // Arabic labels are recognised too; a label that is missing leaves its field null.
        var ar = await Parser().ParseAsync(new() { Transcript = "الشكوى: صداع\nالتشخيص: صداع نصفي\nالعلاج: راحة" });
        Assert.Equal(("صداع", "صداع نصفي", "راحة", (string?)null), (ar.Complaint, ar.Diagnosis, ar.Treatment, ar.Notes));
        // When the transcript does not start with a label, the whole trimmed text becomes the
        // complaint, yet the Notes label is still picked out.
        var plain = await Parser().ParseAsync(new() { Transcript = "  pain in the left knee\nNotes: since Monday " });
        Assert.Equal(("pain in the left knee\nNotes: since Monday", "since Monday"), (plain.Complaint, plain.Notes));
        // A transcript of only whitespace is rejected with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Parser().ParseAsync(new() { Transcript = " \n" }));
    }

    [Fact]
    public async Task ParseWithApiKey()
    {
        // The AI base URL comes from BELDAREX_LOOPBACK_URL with "/v1/" appended.
        var baseUrl = ("Ai:BaseUrl", Environment.GetEnvironmentVariable("BELDAREX_LOOPBACK_URL") + "/v1/");
        var r = await Parser(("Ai:ApiKey", "sk-test"), baseUrl).ParseAsync(new() { MedicalOperationTypeId = (int)T.Infertility,
            Transcript = "Patient complains of irregular cycles. Diagnosed with PCOS. Prescribed metformin 500mg. Age=29 lmp=2025-05-01 smoker=yes. Review in a month." });
        Assert.Equal(("Patient complains of irregular cycles", "Diagnosed with PCOS", "Prescribed metformin 500mg", "Review in a month"), (r.Complaint, r.Diagnosis, r.Treatment, r.Notes));
        // Only the type's fields, camelCase, whole numbers as long.
        Assert.Equal(new Dictionary<string, object?> { ["age"] = 29L, ["lmp"] = "2025-05-01" }, r.TypeFields);

        // An unknown model makes the provider answer 404, and the parser reports it in the message
        // prefix.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => Parser(("Ai:ApiKey", "sk-test"), baseUrl, ("Ai:Model", "no-such-model")).ParseAsync(new() { Transcript = "cough" }));
        Assert.StartsWith("AI provider error (404)", e.Message);
    }
}
