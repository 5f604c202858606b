/*
 * Loads and edits laser follow-up entries that belong to one medical operation within one clinic.
 * View runs a single EF Core query that filters the operation by clinic and id. It projects the
 * operation's type, patient, doctor, laser follow-ups with device names, and doctor log into an
 * anonymous object. Edit takes a page model of follow-ups and deleted ids: items with no matching
 * row are mapped to new rows and saved at once, matched rows are updated in place, and listed
 * deletions are removed. A final save commits the updates and removals together, and base-class
 * helpers Set4C and Set2M stamp creation and modification data.
 */
using AutoMapper;
using BeldaRex.MedicalOperationSection.CosmeticSection;
using DraleTecCore.Enums;
using DraleTecCore.Models.MedicalOperationSection.CosmeticSection;
using DraleTecModel;
using DraleTecModel.MedicalOperationSection.CosmeticSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Chronicle.Services;
using DraleTecModel.MedicalOperationSection;

namespace BeldaRex.MedicalOperationSection.CosmeticSection
{

    public class MP_LaserCommonHelper : BaseCommonHelper, IMP_LaserCommonHelper

    {

        #region Mapper
        /// <summary>
        /// Used only by Edit, to turn an incoming follow-up item into a new MP_Laser entity.
        /// </summary>
        public readonly IMapper Mapper;

        public MP_LaserCommonHelper(
            DraleTecContext db,
            IExternalApiLoggingService externalLogService,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor, IMapper mapper)

            : base(db, externalLogService, errorLogger, httpContextAccessor)

        {
            Mapper = mapper;
        }
        #endregion

        public async Task<object> View(int id, int clinicId, bool showUser = false)
        {
            // Matching on both ClinicId and id means an operation from another clinic gives null,
            // just as a missing id does. The related data comes through the Select projection,
            // which reads each navigation it names.
            var item = await db.MedicalOperations.Include(s => s.Patient).Include(s => s.Doctor).Include(s => s.MedicalOperationDoctorLog).ThenInclude(s => s.Doctor).Include(s => s.MedicalOperationType).Include(s => s.MP_Laser).ThenInclude(s => s.Device)
.Where(s => s.ClinicId == clinicId && s.MedicalOperationId == id)
.Select(s => new
{
    s.MedicalOperationId,
    s.PatientId,
    s.DoctorId,
    s.MedicalOperationTypeId,
    s.OperationDate,
    s.Complaint,
    s.Treatment,
    s.Diagnosis,
    s.Notes,
    s.Code,
    Type = new
    {
        NameAr = s.MedicalOperationType.NameAr,
        NameEn = s.MedicalOperationType.NameEn,
        DescriptionAr = s.MedicalOperationType.DescriptionAr,
        DescriptionEn = s.MedicalOperationType.DescriptionEn,
        Image = s.MedicalOperationType.Image,
        Contorller = s.MedicalOperationType.Contorller,
        Url = s.MedicalOperationType.Url,

    },
    Patient = new
    {
        Code = s.Patient.Code,
        FullName = s.Patient.FullName,
        GenderId = s.Patient.GenderId,
        Mobile = s.Patient.Mobile,
        Mobile2 = s.Patient.Mobile2,
    },
    Doctor = new
    {
        GenderId = s.Doctor.GenderId,
        Code = s.Doctor.Code,
        Name = s.Doctor.Name,
        Mobile = s.Doctor.Mobile,
    },
    Followup = s.MP_Laser.Select(m => new
    {
        m.MP_LaserId,
        m.Code,
        m.Date,
        m.Fluence,
        m.PulseDuration,
        m.NumberOfPulses,
        m.Area,
        m.Power,
        m.SpotSize,
        m.Cooling,
        m.Indication,
        m.Notes,
        m.DeviceId,
        DeviceName = m.Device.Name
    }),
    DoctorLog = s.MedicalOperationDoctorLog.Select(i => new
    {
        i.DoctorId,
        i.Doctor.Name,
        i.CreatedDate,
        i.Code

    }),


}).FirstOrDefaultAsync();

            // The anonymous result is returned as object, so callers get either the projected
            // shape or null.
            return item;


        }
        public async Task Edit(MP_LaserPageModel model, int medicalOperationId, UserTypeEnum userType, int clinicId, string userId)
        {

            // A null or empty Followup list skips inserts and updates, but the deletions below
            // still run.
            if (model.Followup is not null && model.Followup.Count > 0)
            {
                foreach (var item in model.Followup)
                {
                    // The lookup also filters by medicalOperationId, so an id that belongs to a
                    // different operation is not found here and the item is inserted as a new row.
                    var itemObj = await db.MP_Lasers.FirstOrDefaultAsync(s => s.MedicalOperationId == medicalOperationId && s.MP_LaserId == item.MP_LaserId);
                    if (itemObj is null)
                    {
                        // New rows get their field values from the mapper, then the operation id,
                        // the Set4C stamps and the creator type are set on top.
                        itemObj = Mapper.Map<MP_Laser>(item);
                        itemObj.MedicalOperationId = medicalOperationId;
                        itemObj = await Set4C(itemObj, clinicId, userId);
                        itemObj.CreatedByType = userType;
                        db.MP_Lasers.Add(itemObj);
                        // Each insert is saved on its own, before the next item is looked up.
                        await db.SaveChangesAsync();
                    }
                    else
                    {


                        // Only these fields are copied, so Code, MedicalOperationId and the
                        // creation stamps keep their stored values. The tracked changes are
                        // written by the final save.
                        itemObj.Date = item.Date;
                        itemObj.Fluence = item.Fluence;
                        itemObj.PulseDuration = item.PulseDuration;
                        itemObj.NumberOfPulses = item.NumberOfPulses;
                        itemObj.Area = item.Area;
                        itemObj.Power = item.Power;
                        itemObj.SpotSize = item.SpotSize;
                        itemObj.Cooling = item.Cooling;
                        itemObj.Indication = item.Indication;
                        itemObj.Notes = item.Notes;
                        itemObj.DeviceId = item.DeviceId;
                        itemObj = Set2M(itemObj, userId);
                        itemObj.ModifiedByType = userType;

                    }
                }
            }
            // Deletions run after the updates, so an id that appears in both lists is updated and
            // then removed.
            if (model.Followup_Deleted is not null && model.Followup_Deleted.Count > 0)
            {
                foreach (var itemId in model.Followup_Deleted)
                {
                    var item = await db.MP_Lasers.FirstOrDefaultAsync(s => s.MedicalOperationId == medicalOperationId && s.MP_LaserId == itemId);
                    // Ids with no matching row in this operation are skipped without error.
                    if (item is not null)
                    {
                        db.MP_Lasers.Remove(item);
                    }
                }
            }


            // Commits the field updates and the removals. Inserts were already saved inside the
            // loop.
            await db.SaveChangesAsync();
        }

    }

}
