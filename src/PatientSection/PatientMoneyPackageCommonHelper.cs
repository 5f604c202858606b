/*
 * Returns one page of a clinic's patient money packages, together with the total number of
 * matches. Search first widens the requested dates to the clinic's business-day bounds. It then
 * builds one filtered query, newest transaction first, and reuses it three times: for optional
 * user-name lookup, for the count, and for the paged projection. Every query runs against the db
 * context supplied through the base class.
 */
using Chronicle.Services;
using DraleTecCore.Enums;
using DraleTecCore.Models;
using DraleTecCore.Models.ClinicSection;
using DraleTecCore.Models.PatientSection;
using DraleTecCore.Models.PatientSection.PatientBundleSection;
using DraleTecCore.Models.PatientSection.PatientPackageSection;
using DraleTecModel;
using DraleTecModel.PatientSection.PatientPackageSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DraleTecModel.PatientSection;
using DraleTecModel.StockTransactionSection.Sales;
using DraleTecModel.ClinicSection;
using DraleTecModel.ClinicUserSection;
using Newtonsoft.Json.Serialization;

namespace BeldaRex.PatientSection
{
    public class PatientMoneyPackageCommonHelper : BaseCommonHelper, IPatientMoneyPackageCommonHelper
    {
        public PatientMoneyPackageCommonHelper(DraleTecContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, errorLogger, httpContextAccessor)
        {

        }
        public async Task<SearchResponseViewModel> Search(PatientMoneyPackageSearchModel model, int clinicId, bool showUser = false)
        {
            // The clinic's day start hour lets a business day run across midnight, for example
            // from 06:00 to 06:00 the next day.
            var clinicDayStartHour = await GetClinicDayStartHour(clinicId);

            (model.FromDate, model.ToDate) = ToBusinessDayRange(model.FromDate, model.ToDate, clinicDayStartHour);

            // Each filter is skipped when its model value is null, or empty for Notes. Notes match
            // as a substring and only rows with non-empty notes can match. Both date bounds are
            // inclusive.
            IQueryable<PatientMoneyPackage> baseQuery = db.PatientMoneyPackages.Include(s => s.Patient).Include(s => s.PatientVisaType).Include(s => s.OperationRecordReceipt).Include(s => s.VisaLocker).Include(s => s.CashLocker).Include(s => s.ClinicBranch).Include(s => s.ReturnedPatientMoneyPackage).ThenInclude(s => s.ClinicLocker).Include(s => s.ReturnedPatientMoneyPackage).ThenInclude(s => s.Created).Include(s => s.ReturnedPatientMoneyPackage).ThenInclude(s => s.Modified).Where(s => s.ClinicId == clinicId && (String.IsNullOrEmpty(model.Notes) || (!String.IsNullOrEmpty(s.Notes) && s.Notes.Contains(model.Notes))) && (model.Code == null || s.Code == model.Code) && (model.PatientId == null || s.PatientId == model.PatientId) && (model.FromDate == null || s.TransactionDate >= model.FromDate) && (model.ToDate == null || s.TransactionDate <= model.ToDate))
                .OrderByDescending(s => s.TransactionDate).AsNoTracking();
            // An empty map keeps the projection's lookups valid when showUser is false.
            var userDict = new Dictionary<string, (string, UserTypeEnum)>();
            if (showUser)
            {
                // Built from the same filtered query, so it maps the ids of users who created or
                // modified the matching packages to a name and user type.
                userDict = await GetUserNamesAsync(baseQuery);
            }
            var result = new SearchResponseViewModel();
            // Counts every match before Skip and Take, so the client can work out the page count.
            result.Total = await baseQuery.CountAsync();
            // TotalPaid adds the Paid amounts from operation receipts, sales bill receipts and
            // bundle payments. CreatedBy is filled only for clinic users, while ModifiedBy is
            // looked up for any user type. An id missing from the map gives a default tuple, so
            // the name is null. Paging follows the newest-first order: Skip 20 and Take 10 returns
            // matches 21 to 30.
            result.Data = await baseQuery.Select(s => new
            {
                s.PatientMoneyPackageId,
                s.PatientVisaTypeId,
                s.PatientId,
                s.PayCash,
                s.PayVisa,
                s.PayRedemption,
                s.IsRedemption,
                s.RedemptionPoints,
                s.Notes,
                s.TransactionDate,
                s.Code,
                s.ClinicBranchId,
                ClinicBranchName = s.ClinicBranch.Name,
                s.IsConsumed,
                TotalPaid = ((s.OperationRecordReceipt.Sum(s => s.Paid)) + (s.SalesBillReceipt.Sum(s => s.Paid)) + (s.PatientBundlePatientPackage.Sum(payment => payment.Paid))),
                PatientName = s.Patient.FullName,
                VisaLocker = s.VisaLocker == null ? "" : s.VisaLocker.Name,
                CashLocker = s.CashLocker == null ? "" : s.CashLocker.Name,
                s.VisaLockerId,
                s.CashLockerId,
                s.VisaClinicMoneyTransactionId,
                s.CashClinicMoneyTransactionId,
                User = showUser ? new
                {
                    CreatedDate = s.CreatedDate,
                    CreatedByType = s.CreatedByType,
                    CreatedBy = s.CreatedByType == UserTypeEnum.ClinicUser && s.CreatedId != null ? userDict.GetValueOrDefault(s.CreatedId!).Item1 : null,
                    ModifiedDate = s.ModifiedDate,
                    ModifiedByType = s.ModifiedByType,
                    ModifiedBy = s.ModifiedId != null ? userDict.GetValueOrDefault(s.ModifiedId!).Item1 : null,
                } : null,
                ReturnedPatientMoneyPackage = s.ReturnedPatientMoneyPackage.Select(m => new
                {
                    m.ReturnedPatientMoneyPackageId,
                    m.PatientMoneyPackageId,
                    m.ClinicLockerId,
                    ClinicLocker = m.ClinicLocker.Name,
                    s.ClinicBranchId,
                    m.ClinicMoneyTransactionId,
                    m.Code,
                    m.Money,
                    m.Notes,
                    m.TransactionDate,
                    User = showUser ? new
                    {
                        CreatedBy = m.Created!.Name,
                        CreatedDate = m.CreatedDate,
                        ModifiedBy = m.Modified == null ? null : m.Modified.Name,
                        ModifiedDate = m.ModifiedDate,
                    } : null,
                })
            }).Skip(model.Skip).Take(model.Take).ToListAsync();

            // Data holds anonymous objects, so the caller only gets them back in serialized form.
            return result;
        }
    }
}
