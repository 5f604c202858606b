/*
 * Finds the configured duration in minutes for a doctor performing an operation in a clinic. It
 * tries progressively more general DoctorOperationTimes rows and takes the first that exists. The
 * lookups go from operation to category to clinic default, each trying doctor-specific before
 * any-doctor. Zero means no usable duration.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Chronicle.Services;
using DraleTecCore.Enums.Table;
using DraleTecCore.Helpers;
using DraleTecModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace BeldaRex.MedicalStaffSection
{
    public class DoctorOperationTimeCommonHelper : BaseCommonHelper, IDoctorOperationTimeCommonHelper
    {
        public DoctorOperationTimeCommonHelper(DraleTecContext db, IExternalApiLoggingService externalLogService,
            IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        /// <summary>
        /// Returns 0 if the operation is missing or inactive, or the doctor is not in the clinic.
        /// Lookup order: doctor+operation, any doctor (DoctorId null)+operation, doctor+category,
        /// any doctor+category, doctor-wide default, clinic-wide default. Example: with no
        /// operation-level rows and a clinic-wide row of 20 for the operation's category, the
        /// result is 20.
        /// </summary>
        public async Task<int> CalculateDoctorOperationTime(int operationId, int doctorId, int clinicId)
        {
            var op = await db.Operations.FirstOrDefaultAsync(s =>
                s.ClinicId == clinicId && s.OperationId == operationId && s.IsActive == true);

            var doctor = await db.Doctors.FirstOrDefaultAsync(s =>
                s.ClinicId == clinicId && s.DoctorId == doctorId);
            if (op == null || doctor == null)
                return 0;

            var doctorOperationTime = await db.DoctorOperationTimes.FirstOrDefaultAsync(s =>
                s.DoctorId == doctorId && s.ClinicId == clinicId && s.OperationId == op.OperationId);

            if (doctorOperationTime == null)
            {
                doctorOperationTime = await db.DoctorOperationTimes.FirstOrDefaultAsync(s =>
                    s.ClinicId == clinicId && s.DoctorId == null && s.OperationId == op.OperationId);
            }

            // Category-level rows are only searched when the operation has a category; otherwise
            // the search goes straight to the default rows.
            if (doctorOperationTime == null && op.OperationCategoryId != null)
            {
                doctorOperationTime = await db.DoctorOperationTimes.FirstOrDefaultAsync(s =>
                    s.ClinicId == clinicId && s.DoctorId == doctorId && s.OperationCategoryId == op.OperationCategoryId && s.OperationId == null);
            }

            if (doctorOperationTime == null && op.OperationCategoryId != null)
            {
                doctorOperationTime = await db.DoctorOperationTimes.FirstOrDefaultAsync(s =>
                    s.ClinicId == clinicId && s.DoctorId == null && s.OperationCategoryId == op.OperationCategoryId && s.OperationId == null);
            }

            if (doctorOperationTime == null)
            {
                doctorOperationTime = await db.DoctorOperationTimes.FirstOrDefaultAsync(s =>
                    s.ClinicId == clinicId && s.DoctorId == doctorId && s.OperationCategoryId == null && s.OperationId == null);
            }

            if (doctorOperationTime == null)
            {
                doctorOperationTime = await db.DoctorOperationTimes.FirstOrDefaultAsync(s =>
                    s.ClinicId == clinicId && s.DoctorId == null && s.OperationCategoryId == null && s.OperationId == null);
            }

            if (doctorOperationTime == null)
                return 0;

            // Zero or negative configured durations are reported as 0, the same as no row found.
            return doctorOperationTime.TimePerMinute > 0 ? doctorOperationTime.TimePerMinute : 0;
        }
    }
}
