/*
 * Returns one page of patient bundle purchases with their payments, returns and per-item usage,
 * plus the money still unused across every matching purchase. The query from BuildSearchQuery is
 * run three times: to count, to project and page the rows, and to sum unused money. Total and
 * UnusedMoney therefore cover all matches, while Data covers only the Skip/Take window. The
 * showUser flag decides whether audit names and dates are projected for purchases and their
 * returns.
 */
using DraleTecModel.BundleSection;
using DraleTecModel.PatientSection.PatientBundleSection;
using DraleTecCore.Enums.Table;
using DraleTecCore.Helpers;
using DraleTecCore.Models;
using DraleTecCore.Models.PatientSection.PatientBundleSection;
using DraleTecModel.ClinicSection;
using DraleTecModel.OperationSection;
using DraleTecModel.PatientSection;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using DraleTecModel;
using DraleTecModel.ClinicUserSection;

namespace BeldaRex.PatientSection
{
  public partial class PatientBundleCommonHelper : BaseCommonHelper, IPatientBundleCommonHelper
  {

    public async Task<SearchResponseViewModel> MostUsedPackages(PatientBundleSearchModel model, bool showUser, int? clinicId)
    {
      // The same query object feeds the count, the page and the unused-money sum, so all three see
      // identical filters.
      var query = BuildSearchQuery(model, clinicId);

      var result = new SearchResponseViewModel();

      // Counted before Skip/Take, so Total is the full match count that paging needs, not the page
      // size.
      result.Total = await query.CountAsync();
      // Casting to decimal? makes Sum over an empty collection yield null, which ?? turns into 0.
      // For example, payments of 100 cash and 50 visa, a package paid 30 and a return of 20 give a
      // TotalPaid of 160. RemainingMoney is 0 once any return exists. Otherwise it is (Count -
      // consumed - transferred) * Price: Count 10, consumed 3, transferred 2 and Price 50 give
      // 250.
      result.Data = await query
                  .Select(p => new
                  {
                    p.PatientBundleId,
                    p.PatientId,
                    p.BundleId,
                    p.PurchaseDate,
                    p.TotalPrice,
                    p.IsLock,
                    p.Notes,
                    p.Code,
                    p.ClinicBranchId,
                    p.PatientBundleStatus,
                    BundleName = p.Bundle.Name,
                    ClinicBranch = p.ClinicBranch.Name,
                    PatientName = p.Patient.FullName,
                    PackageValidityByMonth = p.Bundle.PackageValidityByMonth,
                    ExpirationDate = p.Bundle.PackageValidityByMonth == null ? (DateTime?)null : p.PurchaseDate.AddMonths((int)p.Bundle.PackageValidityByMonth),
                    TotalPaid = ((decimal?)p.PatientBundlePayment.Sum(payment => payment.PayCash + payment.PayVisa) ?? 0)
                                + (p.PatientBundlePatientPackage.Sum(payment => (decimal?)payment.Paid) ?? 0)
                                - (p.ReturnedPatientBundle.Sum(r => (decimal?)r.Money) ?? 0),
                    ReturnedPatientBundle = p.ReturnedPatientBundle.Select(r => new
                    {
                      r.ReturnedPatientBundleId,
                      r.PatientBundleId,
                      r.Money,
                      r.PayCash,
                      r.PayVisa,
                      r.Notes,
                      r.TransactionDate,
                      r.Code,
                      r.CashLockerId,
                      r.VisaLockerId,
                      r.ClinicLockerId,
                      CashLocker = r.CashLocker == null ? null : r.CashLocker.Name,
                      VisaLocker = r.VisaLocker == null ? null : r.VisaLocker.Name,
                      ClinicLocker = r.ClinicLocker == null ? null : r.ClinicLocker.Name,
                      User = showUser ? new
                      {
                        CreatedDate = r.CreatedDate,
                        CreatedName = r.Created.Name,
                        ModifiedDate = r.ModifiedDate,
                        ModifiedName = r.Modified == null ? null : r.Modified.Name
                      } : null
                    }),
                    User = showUser ?new 
                    { 
                      CreatedDate = p.CreatedDate, 
                      CreatedName = p.Created.Name,
                      ModifiedDate = p.ModifiedDate, 
                      ModifiedName =p.Modified == null? null:p.Modified.Name
                    } : null,
                    BundleDetails = p.Bundle.BundleItem.Select(bi => new
                    {
                      bi.BundleItemId,
                      OperationName = bi.Operation.Name,
                      OperationId = bi.Operation.OperationId,
                      bi.Count,
                      bi.Price,
                      TotalConsuming = bi.PatientBundleConsuming.Where(s => s.BundleItemId == bi.BundleItemId && s.PatientBundleId == p.PatientBundleId).Sum(s => s.Consuming),
                      TotalTransfer = bi.PatientBundleItemTransfer.Where(s => s.BundleItemId == bi.BundleItemId && s.PatientBundleId == p.PatientBundleId).Sum(s => s.TransferValue),
                      RemainingMoney = p.ReturnedPatientBundle.Any() ? 0m :
                        ((decimal)bi.Count
                         - (bi.PatientBundleConsuming.Where(s => s.BundleItemId == bi.BundleItemId && s.PatientBundleId == p.PatientBundleId).Sum(s => (decimal?)s.Consuming) ?? 0)
                         - (bi.PatientBundleItemTransfer.Where(s => s.BundleItemId == bi.BundleItemId && s.PatientBundleId == p.PatientBundleId).Sum(s => (decimal?)s.TransferValue) ?? 0)) * bi.Price
                    })
                  }).Skip(model.Skip).Take(model.Take).ToListAsync();

      // A bundle item's consuming and transfer rows can belong to any purchase of that bundle, so
      // each sum is filtered to the current PatientBundleId. Purchases with a return are excluded
      // here, matching the RemainingMoney of 0 shown for them in the page.
      var unreturnedBundleItems = query.Where(p => !p.ReturnedPatientBundle.Any())
      .SelectMany(p => p.Bundle.BundleItem.Select(bi => new
      {
        bi.Count,
        bi.Price,
        Consuming = bi.PatientBundleConsuming.Where(s => s.BundleItemId == bi.BundleItemId && s.PatientBundleId == p.PatientBundleId).Sum(s => (decimal?)s.Consuming) ?? 0,
        Transfer = bi.PatientBundleItemTransfer.Where(s => s.BundleItemId == bi.BundleItemId && s.PatientBundleId == p.PatientBundleId).Sum(s => (decimal?)s.TransferValue) ?? 0,
      }));
      // Applies the RemainingMoney formula to every item of every unreturned matching purchase,
      // not just the current page. Two items, (5-1-0)*20 = 80 and (2-2-0)*100 = 0, give an
      // UnusedMoney of 80.
      var UnusedMoney = await unreturnedBundleItems.SumAsync(x =>
      ((decimal)x.Count - x.Consuming - x.Transfer) * x.Price);


      // SearchTotal is an anonymous object, so the aggregate reaches the caller under the property
      // name UnusedMoney.
      result.SearchTotal = new
      {
        UnusedMoney
      };
      

      return result;
    }
  }
}
