/*
 * Serves the patient bundle search screen and its Excel export from one shared filtered query.
 * Search and GetExportRows both call BuildSearchQuery, which rewrites the model's date range in
 * place, applies the clinic, patient, date, status, bundle and branch filters and orders by newest
 * purchase first. Both then drop bundles whose id is in the set returned by
 * GetPatientBundleRootIdsEffectivelyReversedAsync. Search does that in the database, counts,
 * optionally pages and projects nested consuming, payment, transfer and return lists.
 * GetExportRows loads every match and flattens each bundle into spreadsheet rows, with status text
 * from GetStatusLabel.
 */
using AutoMapper;
using Azure.Core;
using Chronicle.Services;
using DraleTecCore.Enums.Table;
using DraleTecCore.Helpers;
using DraleTecCore.Models;
using DraleTecCore.Models.BundleSection;
using DraleTecCore.Models.PatientSection.PatientBundleSection;

using DraleTecModel;
using DraleTecModel.PatientSection.PatientBundleSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Patient = DraleTecModel.PatientSection.Patient;

namespace BeldaRex.PatientSection
{
    /// <summary>
    /// Common helper for Patient Bundle operations
    /// </summary>
    public partial class PatientBundleCommonHelper : BaseCommonHelper, IPatientBundleCommonHelper
    {
        /// <summary>
        /// Takes no state of its own; the context and logging services go to the base class, whose
        /// db field is used by every query here.
        /// </summary>
        public PatientBundleCommonHelper(DraleTecContext db, IExternalApiLoggingService externalLogService,IErrorLoggingService errorLogger,IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        /// <summary>
                /// Search for patient bundles based on criteria
                /// </summary>
        public async Task<SearchResponseViewModel> Search(PatientBundleSearchModel model, int clinicId, bool showUser = false)
        {
            // The query is only composed here; nothing runs against the database until Count and
            // ToListAsync below.
            var query = BuildSearchQuery(model, clinicId);

            // Bundles whose root was reversed are dropped before the count and the page, so pages
            // come back full and Count holds the full filtered total.
            var hideReversedRootIds = await GetPatientBundleRootIdsEffectivelyReversedAsync(clinicId);
            // With an empty set the extra Contains filter is skipped, so the SQL carries no empty
            // IN list.
            if (hideReversedRootIds.Count > 0)
            {
                query = query
                    .Where(p => !hideReversedRootIds.Contains(p.PatientBundleId));
            }

            // Count is taken from the filtered query before Skip/Take so it holds the full match
            // total.
            int count = query.Count();

            // Apply pagination if needed
            if (model.UsePagination)
            {
                // Page is 1-based. Example: Page 3 with TableLength 20 skips 40 rows and takes
                // rows 41 to 60; Page 1 skips none.
                query = query.Skip((model.Page - 1) * model.TableLength)
                            .Take(model.TableLength);
            }

            // Remaining count per consuming row subtracts every non-deleted consuming row with the
            // same bundle item and offer from the bundle's Count, so rows sharing an item show the
            // same remainder. Example: Count 10 with two rows of 3 and 2 gives 5 on both. Offer
            // price, discount and total fall back to the row's own TotalPrice, or 0 for discount,
            // when no ClinicOffer matches, because Max over an empty set yields null.
            var patientBundles = await query.Select(p => new
            {
                p.PatientBundleId,
                bundleName = p.Bundle.Name,
                patientName = p.Patient.FullName,
                expirationDate = p.ExpirationDate,
                p.PurchaseDate,
                PatientBundleConsumingList = p.PatientBundleConsuming != null ? p.PatientBundleConsuming.Select(s => new
                {
                    s.PatientBundleConsumingId,
                    operationName = s.OperationRecord.Operation.Name,
                    s.BundleItemCount,
                    remainingCount = p.Count - p.PatientBundleConsuming.Where(x => x.IsDeleted == null && x.PatientBundleId == p.PatientBundleId && x.BundleItemId == s.BundleItemId && x.ClinicOfferId == s.ClinicOfferId).Sum(s => s.BundleItemCount),
                    BundleItemPrice = (from offer in db.ClinicOffer
                                       where offer.ClinicOfferId == s.ClinicOfferId
                                       select offer.Price - offer.Discount
                                      ).Max(n => n as double?) ?? s.TotalPrice,
                    Discount = (from offer in db.ClinicOffer
                                where offer.ClinicOfferId == s.ClinicOfferId
                                select offer.Discount).Sum(n => n as double?) ?? 0,
                    TotalPrice = (from offer in db.ClinicOffer
                                  where offer.ClinicOfferId == s.ClinicOfferId
                                  select offer.Price
                                 ).Max(n => n as double?) ?? s.TotalPrice,
                    s.Note,
                    s.BundleItemConsumingDate
                }).ToList() : null,
                patientBundleStatus = p.PatientBundleStatus.GetDisplayValue(),
                clinicBranch = p.ClinicBranch.Name,
                PatientBundlePaymentList = p.PatientBundlePayment != null ? p.PatientBundlePayment.Select(s => new
                {
                    s.PatientBundlePaymentId,
                    s.PaymentAmount,
                    paymentMethod = s.PaymentMethod.GetDisplayValue(),
                    s.InvoiceNum,
                    s.PaymentDate
                }).ToList() : null,
                TotalPaid = p.PatientBundlePayment != null ? p.PatientBundlePayment.Select(s => s.PaymentAmount).Sum() : 0,
                PatientBundleItemTransferList = p.PatientBundleItemTransfer != null ? p.PatientBundleItemTransfer.Select(s => new
                {
                    s.PatientBundleItemTransferId,
                    operationName = s.OperationRecord.Operation.Name,
                    Count = s.TransferValue,
                    s.ExchangePrice,
                    s.ExchangeDate,
                    s.ClinicBranchId,
                    clinicBranchName = s.ClinicBranch.Name
                }).ToList() : null,
                ReturnedPatientBundleList = p.ReturnedPatientBundle != null ? p.ReturnedPatientBundle.Select(s => new
                {
                    s.ReturnedPatientBundleId,
                    s.RefundAmount,
                    s.ReturnDate,
                    lockerId = s.ClinicLockerId,
                    lockerName = s.ClinicLockerId != null ? s.ClinicLocker.Name : null
                }).ToList() : null,
                count = p.PatientBundleItemTransfer.Sum(s => s.TransferValue) + p.PatientBundleConsuming.Sum(s => s.BundleItemCount),
                TotalPrice = p.Count * p.Price,
                OverdueReceivables = (p.Count * p.Price) - (p.PatientBundlePayment != null ? p.PatientBundlePayment.Select(s => s.PaymentAmount).Sum() : 0),

                created = showUser ? new
                {
                    doctorName = p.Created.Doctor.Name,
                    assistantDoctorName = p.Created.Assistant.Name,
                    receptionistName = p.Created.Receptionist.Name
                } : null,
                modified = showUser && p.Modified != null ? new
                {
                    doctorName = p.Modified.Doctor.Name,
                    assistantDoctorName = p.Modified.Assistant.Name,
                    receptionistName = p.Modified.Receptionist.Name
                } : null,

            }).ToListAsync();

            // Data holds the anonymous projection, so callers see its property names as written
            // above. Total is the pre-paging count, which lets the client work out the page count.
            // TotalPrice per bundle is Count times Price, and OverdueReceivables subtracts the
            // summed payments, so 5 units at 100 with 300 paid gives 200.
            return new SearchResponseViewModel { Data = patientBundles, Total = count };
        }

        /// <summary>
        /// بناء الاستعلام المشترك للبحث وتصدير الإكسل
        /// </summary>
        private IQueryable<PatientBundle> BuildSearchQuery(PatientBundleSearchModel model, int? clinicId)
        {
            // The adjusted dates are written back onto the caller's model, so the same model
            // passed in again is already normalized.
            model.FromDate = DateTimeHelper.ChangeTime(model.FromDate, 0, 0, 0, 0);
            // Setting ToDate to 23:59:59 lets a range ending on a given day include purchases made
            // later that day, not only at midnight.
            model.ToDate = DateTimeHelper.ChangeTime(model.ToDate, 23, 59, 59, 0);

            // A null or empty status list and a null or empty branch list each mean no filter on
            // that field, as do null PatientId, null dates and null bundleId. The Includes load
            // related rows for the entity. The Select projections in Search and GetExportRows
            // build their own shapes from the navigation properties.
            return db.PatientBundles
                .Include(x => x.Bundle).ThenInclude(x => x.BundleItem).ThenInclude(x => x.Operation)
                .Include(s => s.Bundle).ThenInclude(s => s.BundleItem)
                .Include(s => s.ClinicBranch)
                .Include(s => s.Patient)
                .Include(s => s.PatientBundlePayment)
                .Include(s => s.Created)
                .Include(s => s.Modified)
                .Include(s => s.PatientBundleConsuming).ThenInclude(s => s.OperationRecord).ThenInclude(s => s.Operation)
                .Include(s => s.PatientBundleItemTransfer)
                .Include(s => s.ReturnedPatientBundle).ThenInclude(s => s.ClinicLocker)
                .Include(s => s.ReturnedPatientBundle).ThenInclude(s => s.Created)
                .Include(s => s.ReturnedPatientBundle).ThenInclude(s => s.Modified)
                .Where(s =>
                    s.ClinicId == clinicId &&
                    (model.PatientId == null || s.PatientId == model.PatientId) &&
                    (model.FromDate == null || s.PurchaseDate >= model.FromDate) &&
                    (model.ToDate == null || s.PurchaseDate <= model.ToDate) &&
                    (model.PatientBundleStatusList == null || !model.PatientBundleStatusList.Any() ||
                    model.PatientBundleStatusList.Contains(s.PatientBundleStatus)) &&
                    (model.bundleId == null || s.Bundle.BundleId == model.bundleId) &&
                    (model.ClinicBranchList == null || !model.ClinicBranchList.Any() ||
                    model.ClinicBranchList.Contains(s.ClinicBranchId)))
                .OrderByDescending(p => p.PurchaseDate);
        }

        /// <summary>
        /// جلب صفوف تصدير الإكسل حسب نفس الفلاتر المستخدمة في شاشة البحث
        /// </summary>
        public async Task<List<PatientBundleExportRow>> GetExportRows(PatientBundleSearchModel model, int clinicId, bool showUser = false)
        {
            // Fetched before the main query, but here it is applied in memory after loading,
            // because the export has no paging that would need it in SQL.
            var hideReversedRootIds = await GetPatientBundleRootIdsEffectivelyReversedAsync(clinicId);

            // No Skip or Take is applied, so every bundle matching the filters is loaded.
            // RemainingCount here matches consuming rows only on bundle id and bundle item, not on
            // ClinicOfferId as Search does, so rows for one item under different offers share one
            // remainder. Transfer entries report zero consumed and zero remaining and put
            // TransferValue in TotalTransfer.
            var patientBundles = await BuildSearchQuery(model, clinicId).Select(p => new
            {
                p.PatientBundleId,
                bundleName = p.Bundle.Name,
                patientName = p.Patient.FullName,
                patientBundleStatus = p.PatientBundleStatus,
                p.PurchaseDate,
                expirationDate = p.ExpirationDate,
                clinicBranch = p.ClinicBranch.Name,
                TotalPrice = p.Count * p.Price,
                TotalPaid = p.PatientBundlePayment != null ? p.PatientBundlePayment.Select(s => s.PaymentAmount).Sum() : 0,
                Items = p.PatientBundleConsuming.Select(s => new
                {
                    operationName = s.OperationRecord.Operation.Name,
                    Count = s.BundleItemCount,
                    Price = s.TotalPrice,
                    TotalConsuming = s.BundleItemCount,
                    TotalTransfer = 0m,
                    RemainingCount = p.Count - p.PatientBundleConsuming.Where(x => x.IsDeleted == null && x.PatientBundleId == p.PatientBundleId && x.BundleItemId == s.BundleItemId).Sum(x => x.BundleItemCount)
                }),
                Transfers = p.PatientBundleItemTransfer.Select(s => new
                {
                    operationName = s.OperationRecord.Operation.Name,
                    Count = s.TransferValue,
                    Price = s.ExchangePrice,
                    TotalConsuming = 0m,
                    TotalTransfer = s.TransferValue,
                    RemainingCount = 0m
                })
            }).ToListAsync();

            // Matches the rule in Search: reversed bundles are left out of the export entirely.
            if (hideReversedRootIds.Count > 0)
            {
                patientBundles = patientBundles
                    .Where(p => !hideReversedRootIds.Contains(p.PatientBundleId))
                    .ToList();
            }

            var result = new List<PatientBundleExportRow>();
            foreach (var p in patientBundles)
            {
                // Computed once per bundle and repeated on each of its rows. Example: TotalPrice
                // 500 and TotalPaid 300 give 200 on every row of that bundle.
                var overdue = p.TotalPrice - p.TotalPaid;
                bool hasItems = false;

                if (p.Items != null)
                {
                    // Consuming entries come first, then transfers, each producing its own row
                    // that repeats the bundle-level columns.
                    foreach (var item in p.Items.Concat(p.Transfers))
                    {
                        hasItems = true;
                        result.Add(MapExportRow(
                            p.PatientBundleId, p.patientName, p.bundleName, p.patientBundleStatus,
                            p.PurchaseDate, p.expirationDate, p.clinicBranch,
                            p.TotalPrice, p.TotalPaid, overdue,
                            item.operationName, item.Count, item.Price,
                            item.TotalConsuming, item.TotalTransfer, item.RemainingCount, 0m));
                    }
                }

                // A bundle with no consuming and no transfer entries still gets one row, with an
                // empty operation name and zero item figures, so it is not missing from the sheet.
                if (!hasItems)
                {
                    result.Add(MapExportRow(
                        p.PatientBundleId, p.patientName, p.bundleName, p.patientBundleStatus,
                        p.PurchaseDate, p.expirationDate, p.clinicBranch,
                        p.TotalPrice, p.TotalPaid, overdue,
                        "", 0m, 0m, 0m, 0m, 0m, 0m));
                }
            }

            return result;
        }

        /// <summary>
        /// Takes code as int? to fit the export row. Every call in this class passes 0 for
        /// remainingMoney.
        /// </summary>
        private static PatientBundleExportRow MapExportRow(
            int? code, string patientName, string bundleName,
            PatientBundleStatusEnum status, DateTime purchaseDate, DateTime? expirationDate,
            string clinicBranch, decimal totalPrice, decimal totalPaid, decimal overdue,
            string operationName, decimal count, decimal price,
            decimal totalConsuming, decimal totalTransfer, decimal remainingCount, decimal remainingMoney)
        {
            // Copies each argument straight into the row; status is the only value converted,
            // turning the enum into display text.
            return new PatientBundleExportRow
            {
                Code = code,
                PatientName = patientName,
                BundleName = bundleName,
                Status = GetStatusLabel(status),
                PurchaseDate = purchaseDate,
                ExpirationDate = expirationDate,
                ClinicBranch = clinicBranch,
                TotalPrice = totalPrice,
                TotalPaid = totalPaid,
                OverdueReceivables = overdue,
                OperationName = operationName,
                Count = count,
                Price = price,
                TotalConsuming = totalConsuming,
                TotalTransfer = totalTransfer,
                RemainingCount = remainingCount,
                RemainingMoney = remainingMoney
            };
        }

        private static string GetStatusLabel(PatientBundleStatusEnum status)
        {
            // The four known statuses map to fixed Arabic labels. Any other enum value falls back
            // to its enum member name, so a new status still exports with readable text.
            return status switch
            {
                PatientBundleStatusEnum.Draft => "مبدئي",
                PatientBundleStatusEnum.InProgress => "قيد التنفيذ",
                PatientBundleStatusEnum.Finished => "منتهي",
                PatientBundleStatusEnum.Expired => "منتهي الصلاحية",
                _ => status.ToString()
            };
        }
    }
}
