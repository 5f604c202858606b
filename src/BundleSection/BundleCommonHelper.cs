/*
 * Returns one page of a clinic's bundles that match optional search criteria, along with the total
 * number of matches. The class passes its database context and logging services to a base helper
 * and runs a single query against that context.
 */
using AutoMapper;
using Chronicle.Services;
using DraleTecCore.Models;
using DraleTecCore.Models.BundleSection;
using DraleTecModel;
using DraleTecModel.BundleSection;
using DraleTecModel.PatientSection.PatientBundleSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BeldaRex.BundleSection
{
    public class BundleCommonHelper : BaseCommonHelper, IBundleCommonHelper
    {
        public BundleCommonHelper(DraleTecContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        public async Task<SearchResponseViewModel> Search(BundleSearchModel model, int clinicId)
        {
            // Each filter applies only when it is set: an empty name or a null flag matches
            // everything. TopLevelOnly keeps only bundles with no parent. Each row also counts the
            // patient bundles that reference it.
            var query = db.Bundles.Where(s =>
            s.ClinicId == clinicId && 
            (string.IsNullOrEmpty(model.BundleName) || s.Name.Contains(model.BundleName)) &&
            (model.IsActive == null || s.IsActive == model.IsActive) &&
            (model.IsLock == null || s.IsLock == model.IsLock) &&
            (!model.TopLevelOnly || s.ParentId == null) &&
            (model.ShowToPatient == null || s.ShowToPatient == model.ShowToPatient))
            .Select(s => new
            {
                s.BundleId,
                s.Name,
                s.TotalPrice,
                s.IsLock,
                s.Code,
                s.IsActive,
                s.ShowToPatient,
                s.EndDate,
                s.StartDate, 
                s.PackageValidityByMonth,
                s.LimitedNumber,
                s.ParentId,
                BookingBundle = db.PatientBundles.Count(pb => pb.BundleId == s.BundleId)
            }).AsNoTracking().OrderByDescending(s => s.Name);
            var output = new SearchResponseViewModel();
            // Counts every match before paging, so the total covers the whole result rather than
            // just this page.
            output.Total = await query.CountAsync();
            // Pages over the name-descending order. For example, Skip 20 and Take 10 return
            // matches 21 to 30.
            output.Data = await query.Skip(model.Skip).Take(model.Take).ToListAsync();
            return output;
        }
    }
};
