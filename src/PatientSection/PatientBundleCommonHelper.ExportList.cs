/*
 * Builds a flat export of a clinic's patient bundles that match a search. The filtered query from
 * BuildSearchQuery is projected in one database call into bundle-level totals plus per-item
 * consumption figures. Each bundle is then expanded into one export row per bundle item, with the
 * bundle-level columns repeated on every row. A bundle with no items still yields a single row
 * whose item columns are empty or zero. MapExportRow turns each set of values into a
 * PatientBundleExportRow.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using DraleTecCore.Enums.Table;
using DraleTecCore.Models.PatientSection.PatientBundleSection;
using DraleTecModel;
using DraleTecModel.BundleSection;
using DraleTecModel.PatientSection.PatientBundleSection;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace BeldaRex.PatientSection
{
    public partial class PatientBundleCommonHelper : BaseCommonHelper, IPatientBundleCommonHelper
    {
        /// <summary>
        /// Returns one row per bundle item, or one row for an item-less bundle, for every bundle
        /// matched by model within clinicId.
        /// </summary>
        public async Task<List<PatientBundleExportRow>> GetExportList(PatientBundleSearchModel model, int clinicId)
        {
            var query = BuildSearchQuery(model, clinicId);

            // Each sum is cast to decimal? and paired with ?? 0, so an empty collection counts as
            // zero rather than null. TotalPaid adds cash, card and package payments and then
            // subtracts returned money. For example, 300 cash plus 100 card minus 50 returned
            // gives 350. ExpirationDate stays null when the bundle has no validity in months.
            var rows = await query.Select(p => new
            {
                p.Code,
                PatientName = p.Patient.FullName,
                BundleName = p.Bundle.Name,
                p.PatientBundleStatus,
                p.PurchaseDate,
                ExpirationDate = p.Bundle.PackageValidityByMonth != null
                    ? (DateTime?)p.PurchaseDate.AddMonths((int)p.Bundle.PackageValidityByMonth) : null,
                ClinicBranch = p.ClinicBranch.Name,
                TotalPrice = p.TotalPrice,
                TotalPaid =
                    ((decimal?)p.PatientBundlePayment.Sum(payment => payment.PayCash + payment.PayVisa) ?? 0)
                    + (p.PatientBundlePatientPackage.Sum(payment => (decimal?)payment.Paid) ?? 0)
                    - (p.ReturnedPatientBundle.Sum(r => (decimal?)r.Money) ?? 0),
                BundleDetails = p.Bundle.BundleItem.Select(bi => new
                {
                    OperationName = bi.Operation.Name,
                    Count = (decimal)bi.Count,
                    Price = bi.Price,
                    TotalConsuming = bi.PatientBundleConsuming
                        .Where(s => s.BundleItemId == bi.BundleItemId && s.PatientBundleId == p.PatientBundleId)
                        .Sum(s => (decimal?)s.Consuming) ?? 0,
                    TotalTransfer = bi.PatientBundleItemTransfer
                        .Where(s => s.BundleItemId == bi.BundleItemId && s.PatientBundleId == p.PatientBundleId)
                        .Sum(s => (decimal?)s.TransferValue) ?? 0,
                    RemainingMoney = ((decimal)bi.Count
                        - (bi.PatientBundleConsuming
                            .Where(s => s.BundleItemId == bi.BundleItemId && s.PatientBundleId == p.PatientBundleId)
                            .Sum(s => (decimal?)s.Consuming) ?? 0)
                        - (bi.PatientBundleItemTransfer
                            .Where(s => s.BundleItemId == bi.BundleItemId && s.PatientBundleId == p.PatientBundleId)
                            .Sum(s => (decimal?)s.TransferValue) ?? 0))
                        * bi.Price
                })
            }).ToListAsync();

            var result = new List<PatientBundleExportRow>();
            foreach (var row in rows)
            {
                // Computed once per bundle and repeated on each of its item rows. It goes negative
                // when the amount paid exceeds the price.
                var totalDebit = row.TotalPrice - row.TotalPaid;
                var bundleDetails = row.BundleDetails.ToList();

                // Without this branch, a bundle with no items would drop out of the export
                // entirely.
                if (bundleDetails.Count == 0)
                {
                    result.Add(MapExportRow(
                        row.Code, row.PatientName, row.BundleName, row.PatientBundleStatus,
                        row.PurchaseDate, row.ExpirationDate, row.ClinicBranch,
                        row.TotalPrice, row.TotalPaid, totalDebit,
                        null, 0, 0,
                        0, 0,
                        0, 0));
                    continue;
                }

                foreach (var detail in bundleDetails)
                {
                    // A count of 10 with 3 consumed and 2 transferred leaves 5; at a price of 40 the
                    // remaining money is 200.
                    var remainingCount = detail.Count - detail.TotalConsuming - detail.TotalTransfer;
                    // RemainingMoney comes from the database projection, while remainingCount is
                    // recomputed here from the same three values.
                    result.Add(MapExportRow(
                        row.Code, row.PatientName, row.BundleName, row.PatientBundleStatus,
                        row.PurchaseDate, row.ExpirationDate, row.ClinicBranch,
                        row.TotalPrice, row.TotalPaid, totalDebit,
                        detail.OperationName, detail.Count, detail.Price,
                        detail.TotalConsuming, detail.TotalTransfer, remainingCount, detail.RemainingMoney));
                }
            }

            // Empty when no bundle matches the search.
            return result;
        }
    }
}
