/*
 * Creates, edits and queries medical operation records for a single clinic, with every query
 * filtered by clinicId. Inserting an operation or changing its doctor or branch adds a log row to
 * a doctor log table or a branch log table, and each log helper saves its own changes. Search
 * pages the operations, includes patient, doctor and file details, and can add creator and
 * modifier names. SuggestByTerm returns short lists of earlier complaint, diagnosis and treatment
 * texts that contain the search term.
 */
using AutoMapper;
using Chronicle.Services;
using BeldaRex;
using DraleTecCore.Enums;
using DraleTecCore.Enums.Table;
using DraleTecCore.Helpers;
using DraleTecCore.Models;
using DraleTecCore.Models.MedicalOperationSection;
using DraleTecCore.Models.PatientSection;
using DraleTecModel;
using DraleTecModel.ClinicSection;
using DraleTecModel.MedicalOperationSection;
using DraleTecModel.MedicalStaffSection;
using DraleTecModel.PatientSection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace BeldaRex.MedicalOperationSection
{
    public class MedicalOperationCommonHelper : BaseCommonHelper, IMedicalOperationCommonHelper
    {

        public MedicalOperationCommonHelper(DraleTecContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        /// <summary>
        /// The operation is saved before the two log calls so that it is stored and its
        /// MedicalOperationId is set before the logs reference it. The type and userType arguments
        /// override any values already on data, and the returned entity is the one passed through
        /// Set4C.
        /// </summary>
        public async Task<MedicalOperation> InsertMedicalOperation(MedicalOperation data, MedicalOperationTypeEnum type, UserTypeEnum userType, int clinicId, string userId)
        {
            data = await Set4C(data, clinicId, userId);

            data.CreatedByType = userType;
            data.MedicalOperationTypeId = (int)type;

            await db.MedicalOperations.AddAsync(data);
            await db.SaveChangesAsync();

            // Each log helper calls SaveChangesAsync on its own, so an insert makes three saves in
            // a row: the operation, then the doctor log, then the branch log.
            await MedicalOperationDoctorLog(data.DoctorId, data.MedicalOperationId, userType, clinicId, userId);
            await MedicalOperationClinicBranchLog(data.ClinicBranchId, data.MedicalOperationId, userType, clinicId, userId);

            return data;
        }

        public async Task<MedicalOperation> EditMedicalOperation(MedicalOperationViewModel model, UserTypeEnum userType, int clinicId, string userId)
        {
            // The clinicId filter means an operation that belongs to another clinic is reported
            // the same way as a missing one.
            var data = await db.MedicalOperations.FirstOrDefaultAsync(s => s.MedicalOperationId == model.MedicalOperationId && s.ClinicId == clinicId)
                ?? throw new Exception("Medical Operations not found");

            data.OperationDate = model.OperationDate;
            data.Complaint = model.Complaint;
            data.Treatment = model.Treatment;
            data.Diagnosis = model.Diagnosis;
            data.Notes = model.Notes;

            // The earlier doctor is kept so that a log row is written only when the doctor
            // actually changes. A null DoctorId in the model keeps the current doctor.
            var previousDoctorId = data.DoctorId;
            if (model.DoctorId != null)
                data.DoctorId = model.DoctorId.Value;

            data = Set2M(data, userId);
            data.ModifiedByType = userType;

            // The log helper saves the context, so this save also stores the field edits above.
            // The final SaveChangesAsync then stores anything still pending, such as the branch
            // change.
            if (data.DoctorId != previousDoctorId)
                await MedicalOperationDoctorLog(data.DoctorId, data.MedicalOperationId, userType, clinicId, userId);

            // Unlike DoctorId, ClinicBranchId is always copied from the model, and a log row is
            // written only when the value differs. For example, going from branch 3 to branch 5
            // writes one log row for 5, while 3 to 3 writes nothing.
            if (model.ClinicBranchId != data.ClinicBranchId)
            {
                data.ClinicBranchId = model.ClinicBranchId;
                await MedicalOperationClinicBranchLog(data.ClinicBranchId, data.MedicalOperationId, userType, clinicId, userId);
            }

            await db.SaveChangesAsync();

            return data;
        }

        /// <summary>
        /// Returns the most recent operation of the given type for this patient, ordered by
        /// OperationDate, as an anonymous object with four fields. Returns null if there is none.
        /// </summary>
        public async Task<object> CheckPreviousMedicalOperation(int type, int patientId, int clinicId)
        {
            return await db.MedicalOperations.Where(s => s.ClinicId == clinicId && s.PatientId == patientId && s.MedicalOperationTypeId == type)
                 .OrderByDescending(s => s.OperationDate)
                .Select(s => new
                {
                    s.MedicalOperationId,
                    s.PatientId,
                    s.OperationDate,
                    s.Notes
                }).FirstOrDefaultAsync();
        }

        public async Task<SearchResponseViewModel> Search(MedicalOperationSearchModel model, int clinicId, bool showUser = false)
        {
            // The range is widened to whole days. With DateFrom and DateTo both on one day,
            // operations from the start of that day up to its last second match.
            model.DateFrom = model.DateFrom.ChangeTime(0, 0, 0, 0);
            model.DateTo = model.DateTo.ChangeTime(23, 59, 59, 0);

            var q = db.MedicalOperations.AsNoTracking()
                .Include(s => s.Patient)
                .Include(s => s.Doctor)
                .Include(s => s.PatientFile)
                .Where(s => s.ClinicId == clinicId);

            if (model.PatientId != null)
                q = q.Where(s => s.PatientId == model.PatientId);

            if (model.DoctorId != null)
                q = q.Where(s => s.DoctorId == model.DoctorId);

            if (model.DateFrom != null)
                q = q.Where(s => s.OperationDate >= model.DateFrom);

            if (model.DateTo != null)
                q = q.Where(s => s.OperationDate <= model.DateTo);

            q = q.OrderByDescending(s => s.OperationDate);

            // The count is taken before Skip and Take, so Total covers every match and not just
            // the returned page.
            int total = await q.CountAsync();

            var userDict = new Dictionary<string, (string Name, UserTypeEnum UserType)>();
            if (showUser)
            {
                // The names are looked up from the whole filtered query, not just the page, and
                // only when showUser is set. Otherwise the dictionary stays empty.
                userDict = await GetUserNamesAsync(q);
            }

            // The first projection is run by the database. The second Select runs in memory after
            // ToListAsync, which is where the dictionary lookups for the audit names take place.
            var data = (await q.Skip(model.Skip).Take(model.Take).Select(s => new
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
                Patient = s.Patient == null ? null : new
                {
                    s.Patient.Code,
                    s.Patient.FullName,
                    s.Patient.GenderId,
                    s.Patient.Mobile,
                    s.Patient.Mobile2
                },
                Doctor = s.Doctor == null ? null : new
                {
                    s.Doctor.GenderId,
                    s.Doctor.Code,
                    s.Doctor.Name,
                    s.Doctor.Mobile
                },
                s.CreatedByType,
                s.CreatedId,
                s.ModifiedId,
                s.CreatedDate,
                s.ModifiedDate,
                s.ModifiedByType,
                Files = s.PatientFile.Select(s => new
                {
                    Name = s.Name,
                    PatientFileId = s.PatientFileId,
                    Code = s.Code,
                    MedicalOperationId = s.MedicalOperationId
                })
            }).ToListAsync()).Select(s => new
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
                s.Patient,
                s.Doctor,
                s.Files,
                AuditTrail = !showUser ? null : new
                {
                    s.CreatedByType,
                    s.ModifiedByType,
                    s.CreatedDate,
                    CreatedByName = s.CreatedByType == UserTypeEnum.ClinicUser && s.CreatedId != null ? userDict.GetValueOrDefault(s.CreatedId).Name : null,
                    s.ModifiedDate,
                    ModifiedByName = s.ModifiedId != null ? userDict.GetValueOrDefault(s.ModifiedId).Name : null
                }
            }).ToList();

            // When showUser is false, every item's AuditTrail is null.
            return new SearchResponseViewModel()
            {
                Total = total,
                Data = data
            };
        }

        /// <summary>
        /// Each field is queried separately and can return up to five values, so at most fifteen
        /// strings come back. Values are not de-duplicated, and the same text can appear more than
        /// once.
        /// </summary>
        public async Task<SearchResponseViewModel> SuggestByTerm(SuggestSearchModel model, int clinicId)
        {

            var complaintQuery = db.MedicalOperations.Where(s => s.ClinicId == clinicId &&
                                                          (s.Complaint != null && s.Complaint.Contains(model.SearchTerm)))
                                              .Select(s => s.Complaint);

            var diagnosisQuery = db.MedicalOperations.Where(s => s.ClinicId == clinicId &&
                                                               (s.Diagnosis != null && s.Diagnosis.Contains(model.SearchTerm)))
                                                   .Select(s => s.Diagnosis);

            var treatmentQuery = db.MedicalOperations.Where(s => s.ClinicId == clinicId &&
                                                                (s.Treatment != null && s.Treatment.Contains(model.SearchTerm)))
                                                    .Select(s => s.Treatment);

            // The three queries run one after another on the same context and are not started in
            // parallel.
            var complaint = await complaintQuery.Take(5).ToListAsync();
            var diagnosis = await diagnosisQuery.Take(5).ToListAsync();
            var treatment = await treatmentQuery.Take(5).ToListAsync();


            // Total is fixed at 0, because this result is a set of three lists rather than a paged
            // count.
            return new SearchResponseViewModel()
            {
                Total = 0,
                Data = new
                {
                    complaint,
                    diagnosis,
                    treatment
                }
            };
        }

        /// <summary>
        /// Adds one doctor log row stamped with UTC time and saves at once, returning the number of
        /// rows written. The per-clinic Code is awaited inside the initializer before AddAsync
        /// runs.
        /// </summary>
        private async Task<int> MedicalOperationDoctorLog(int doctorId, int medicalOperationId, UserTypeEnum userType, int clinicId, string userId)
        {
            await db.MedicalOperationDoctorLogs.AddAsync(new MedicalOperationDoctorLog()
            {
                DoctorId = doctorId,
                CreatedByType = userType,
                CreatedDate = DateTime.UtcNow,
                ClinicId = clinicId,
                Code = await NextCode<MedicalOperationDoctorLog>(clinicId),
                MedicalOperationId = medicalOperationId,
                CreatedId = userId,
            });

            return await db.SaveChangesAsync();
        }
        /// <summary>
        /// Works like the doctor log but records the branch id, with its Code taken from the branch
        /// log sequence for the clinic. It saves immediately, so any other pending changes on the
        /// context are stored too.
        /// </summary>
        private async Task<int> MedicalOperationClinicBranchLog(int clinicBranchId, int medicalOperationId, UserTypeEnum userType, int clinicId, string userId)
        {
            await db.MedicalOperationClinicBranchLogs.AddAsync(new MedicalOperationClinicBranchLog()
            {
                ClinicBranchId = clinicBranchId,
                CreatedByType = userType,
                CreatedDate = DateTime.UtcNow,
                ClinicId = clinicId,
                Code = await NextCode<MedicalOperationClinicBranchLog>(clinicId),
                MedicalOperationId = medicalOperationId,
                CreatedId = userId,
            });

            return await db.SaveChangesAsync();
        }
    }
}
