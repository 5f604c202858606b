/*
 * Searches one clinic's operations with optional filters and returns one page of results along
 * with the total number of matches. Search builds a single EF Core query restricted to the clinic,
 * projects each operation to a flat shape with its category name and branch ids, and sorts by name
 * in descending order. The same query is then run twice: once to count and once to fetch the page.
 * The constructor hands its services to the base class, which supplies db.
 */
using AutoMapper;
using BeldaRex;
using BeldaRex.OperationSection;
using DraleTecCore.Models;
using DraleTecCore.Models.OperationSection;
using DraleTecModel;
using DraleTecModel.OperationSection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Chronicle.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;

namespace BeldaRex.OperationSection
{
    public class OperationCommonHelper : BaseCommonHelper, IOperationCommonHelper
    {
        public OperationCommonHelper(DraleTecContext db,
            IExternalApiLoggingService externalLogService,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }
        public async Task<SearchResponseViewModel> Search(OperationSearchModel model, int clinicId)
        {

            var query = db.Operations.Include(s => s.OperationDrug)
                .Include(s => s.ClinicBranchOperation)
                .Include(s => s.OperationCategory)
                .Where(s => s.ClinicId == clinicId &&
                (string.IsNullOrEmpty(model.OperationName) || s.Name.Contains(model.OperationName)) &&
                (model.IsActive == null || s.IsActive == model.IsActive) &&
                (model.IsLock == null || s.IsLock == model.IsLock) &&
                (model.ShowToPatient == null || s.ShowToPatient == model.ShowToPatient) &&
                (model.operationCategoryId == null || s.OperationCategoryId == model.operationCategoryId)
                )
                .Select(s => new
                {
                    s.OperationId,
                    s.OperationCategoryId,
                    s.OperationTypeId,
                    s.Code,
                    s.Cost,
                    s.Name,
                    s.IsActive,
                    s.IsLock,
                    s.RelatedToTime,
                    s.Color,
                    s.BookingInstructions,
                    s.ShowToPatient,
                    OperationCategoryName = s.OperationCategory != null ? s.OperationCategory.Name : null,
                    ClinicBranchOperationList = s.ClinicBranchOperation.Select(s => s.ClinicBranchId).ToList(),
                }).AsNoTracking().OrderByDescending(s => s.Name);
            // Total counts all matches before paging, so callers can size their pager. For
            // example, with 45 matches, Skip 20 and Take 10, Data holds matches 21 to 30 and Total
            // is 45.
            SearchResponseViewModel res = new SearchResponseViewModel()
            {
                Total = await query.CountAsync()
            };
            // Paging happens after the descending name sort, so page boundaries follow that order.
            res.Data = await query.Skip(model.Skip)
                                       .Take(model.Take)
                                       .ToListAsync();

            return res;
        }
    }
}
