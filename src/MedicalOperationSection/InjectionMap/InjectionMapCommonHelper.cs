/*
 * Reads and writes a clinic's injection-map data: active body zones, injection marks per patient
 * or medical operation, and diet-history zone picks per operation. Every mark and diet-zone query
 * is limited to the clinic id passed in, and reads are no-tracking. Both save methods replace an
 * operation's rows: they delete the existing rows and save, then add the new set and save again.
 * New marks are numbered from NextMarkCode, and MapMark turns loaded marks and their zones into
 * view models.
 */
using DraleTecCore.Models.MedicalOperationSection.InjectionMap;
using DraleTecModel;
using DraleTecModel.MedicalOperationSection.InjectionMap;
using Microsoft.EntityFrameworkCore;

namespace BeldaRex.MedicalOperationSection.InjectionMap;

public class InjectionMapCommonHelper : IInjectionMapCommonHelper
{
    private readonly DraleTecContext db;

    public InjectionMapCommonHelper(DraleTecContext context)
    {
        db = context;
    }

    /// <summary>
    /// Only active zones are returned, in SortOrder order.
    /// </summary>
    public async Task<List<BodyZoneViewModel>> GetAllZones()
    {
        return await db.BodyZones.AsNoTracking()
            .Where(z => z.IsActive)
            .OrderBy(z => z.SortOrder)
            .Select(z => new BodyZoneViewModel
            {
                BodyZoneId = z.BodyZoneId,
                Code = z.Code,
                NameEn = z.NameEn,
                NameAr = z.NameAr,
                View = z.View,
                RegionGroup = z.RegionGroup,
                SvgPathId = z.SvgPathId,
                SortOrder = z.SortOrder
            })
            .ToListAsync();
    }

    public async Task<List<PatientInjectionMarkViewModel>?> GetMarksByPatient(
        PatientInjectionMarkSearchModel model, int clinicId)
    {
        // A non-positive patient id returns null rather than an empty list, so callers can tell
        // bad input from a patient with no marks.
        if (model.PatientId <= 0) return null;

        var q = db.PatientInjectionMarks.AsNoTracking()
            .Where(m => m.ClinicId == clinicId && m.PatientId == model.PatientId);

        // Each filter is applied only when set; DateFrom and DateTo are both inclusive.
        if (model.MaterialType.HasValue)
            q = q.Where(m => m.MaterialType == model.MaterialType.Value);
        if (model.DateFrom.HasValue)
            q = q.Where(m => m.OperationDate >= model.DateFrom.Value);
        if (model.DateTo.HasValue)
            q = q.Where(m => m.OperationDate <= model.DateTo.Value);
        if (model.MedicalOperationId.HasValue)
            q = q.Where(m => m.MedicalOperationId == model.MedicalOperationId.Value);

        // The query is run before MapMark, so mapping happens in memory. Results are newest first,
        // with ties on the same date broken by descending id.
        return (await q.Include(m => m.BodyZone)
                .OrderByDescending(m => m.OperationDate)
                .ThenByDescending(m => m.PatientInjectionMarkId)
                .ToListAsync())
            .Select(MapMark).ToList();
    }

    public async Task<List<PatientInjectionMarkViewModel>?> GetMarksByMedicalOperation(
        int medicalOperationId, int clinicId)
    {
        // A non-positive operation id returns null; otherwise marks come back in ascending id
        // order.
        if (medicalOperationId <= 0) return null;

        return (await db.PatientInjectionMarks.AsNoTracking()
                .Where(m => m.ClinicId == clinicId && m.MedicalOperationId == medicalOperationId)
                .Include(m => m.BodyZone)
                .OrderBy(m => m.PatientInjectionMarkId)
                .ToListAsync())
            .Select(MapMark).ToList();
    }

    public async Task<bool> SaveMarksForMedicalOperation(
        SavePatientInjectionMarksModel model, int clinicId, string userId,
        DraleTecCore.Enums.UserTypeEnum userType)
    {
        // The pattern rejects an operation id that is missing as well as one that is zero or
        // negative.
        if (model.PatientId <= 0 || model.MedicalOperationId is null or <= 0)
            return false;

        // The operation must belong to this clinic; it also supplies the default date and doctor.
        var op = await db.MedicalOperations.AsNoTracking()
            .FirstOrDefaultAsync(m => m.MedicalOperationId == model.MedicalOperationId
                && m.ClinicId == clinicId);
        if (op == null) return false;

        // Values given in the model take precedence over the operation's own date and doctor.
        var opDate = model.OperationDate ?? op.OperationDate;
        int doctorId = model.DoctorId ?? op.DoctorId;

        // These rows are loaded with tracking so that RemoveRange can delete them.
        var others = await db.PatientInjectionMarks
            .Where(m => m.ClinicId == clinicId
                && m.MedicalOperationId == model.MedicalOperationId)
            .ToListAsync();
        if (others.Count > 0)
        {
            db.PatientInjectionMarks.RemoveRange(others);
            // The delete is saved before any new mark is added, so a null or empty Marks list
            // leaves the operation with no marks and still returns true.
            await db.SaveChangesAsync();
        }

        if (model.Marks == null || model.Marks.Count == 0)
            return true;

        // The highest code is read once and then counted up in memory: if it is 41, the new marks
        // get 42, 43 and so on.
        int nextCode = await NextMarkCode(clinicId);
        foreach (var m in model.Marks)
        {
            // Marks with no valid zone are skipped and use up no code, because the increment only
            // runs in the initializer below.
            if (m.BodyZoneId <= 0) continue;
            var entity = new PatientInjectionMark
            {
                PatientId = model.PatientId,
                BodyZoneId = m.BodyZoneId,
                MaterialType = m.MaterialType,
                Units = m.Units,
                Notes = string.IsNullOrWhiteSpace(m.Notes) ? null : m.Notes.Trim(),
                MedicalOperationId = model.MedicalOperationId,
                OperationDate = opDate,
                DoctorId = doctorId,
                Code = nextCode++,
                ClinicId = clinicId,
                CreatedByType = userType,
                CreatedId = userId,
                CreatedDate = DateTime.UtcNow
            };
            await db.PatientInjectionMarks.AddAsync(entity);
        }
        // All new marks are written with a single save.
        await db.SaveChangesAsync();
        return true;
    }

    public async Task<List<int>?> GetDietZones(int medicalOperationId, int clinicId)
    {
        if (medicalOperationId <= 0) return null;

        return await db.DietHistoryBodyZones.AsNoTracking()
            .Where(z => z.ClinicId == clinicId && z.MedicalOperationId == medicalOperationId)
            .Select(z => z.BodyZoneId)
            .ToListAsync();
    }

    /// <summary>
    /// A false result means the id is invalid or the operation is not in this clinic.
    /// </summary>
    public async Task<bool> SaveDietZones(SaveDietHistoryBodyZonesModel model, int clinicId)
    {
        if (model.MedicalOperationId <= 0) return false;

        bool exists = await db.MedicalOperations.AsNoTracking()
            .AnyAsync(m => m.MedicalOperationId == model.MedicalOperationId
                && m.ClinicId == clinicId);
        if (!exists) return false;

        var existing = await db.DietHistoryBodyZones
            .Where(z => z.ClinicId == clinicId
                && z.MedicalOperationId == model.MedicalOperationId)
            .ToListAsync();
        if (existing.Count > 0)
        {
            db.DietHistoryBodyZones.RemoveRange(existing);
            await db.SaveChangesAsync();
        }

        // A null list counts as empty, and duplicates and non-positive ids are removed: [3, 3, 0,
        // 5] becomes [3, 5].
        var ids = (model.BodyZoneIds ?? new List<int>()).Distinct().Where(id => id > 0).ToList();
        foreach (var id in ids)
        {
            await db.DietHistoryBodyZones.AddAsync(new DietHistoryBodyZone
            {
                MedicalOperationId = model.MedicalOperationId,
                BodyZoneId = id,
                ClinicId = clinicId
            });
        }
        await db.SaveChangesAsync();
        return true;
    }

    private async Task<int> NextMarkCode(int clinicId)
    {
        // This finds the highest Code among the clinic's marks; with no marks it is null, so the
        // first code is 1.
        var max = await db.PatientInjectionMarks.AsNoTracking()
            .Where(m => m.ClinicId == clinicId)
            .OrderByDescending(m => m.Code)
            .Select(m => (int?)m.Code)
            .FirstOrDefaultAsync();
        return (max ?? 0) + 1;
    }

    /// <summary>
    /// BodyZone is null if it was not loaded, which leaves the zone fields null and View at 0.
    /// </summary>
    private static PatientInjectionMarkViewModel MapMark(
        PatientInjectionMark m) => new()
        {
            PatientInjectionMarkId = m.PatientInjectionMarkId,
            PatientId = m.PatientId,
            BodyZoneId = m.BodyZoneId,
            BodyZoneCode = m.BodyZone?.Code,
            BodyZoneNameEn = m.BodyZone?.NameEn,
            BodyZoneNameAr = m.BodyZone?.NameAr,
            BodyZoneView = m.BodyZone?.View ?? 0,
            MaterialType = m.MaterialType,
            Units = m.Units,
            Notes = m.Notes,
            MedicalOperationId = m.MedicalOperationId,
            OperationDate = m.OperationDate,
            DoctorId = m.DoctorId,
            Code = m.Code
        };
}
