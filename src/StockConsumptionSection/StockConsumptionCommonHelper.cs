/*
 * Builds a stock consumption report for one clinic by combining drugs used in operation records
 * with drug items sold on sales bills. Search and GetAllRows both go through LoadCombinedRows.
 * That method normalizes the date range on the caller's model in place, runs the procedure query
 * and, unless an operation filter is set, the sales query, then merges and sorts the two lists in
 * memory. Search pages the merged list afterwards. GenerateQuery exposes only the procedure-drug
 * query, unexecuted. Filters are composed as IQueryable Where clauses that depend on the model's
 * lists and dates, and both queries run without change tracking.
 */
using Chronicle.Services;
using BeldaRex.Interfaces;
using DraleTecCore.Models;
using DraleTecCore.Models.StockTransactionSection;
using DraleTecModel;
using DraleTecModel.OperationRecordSection;
using DraleTecModel.StockTransactionSection.Sales;
using DraleTecCore.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace BeldaRex.StockConsumptionSection
{
    /// <summary>
    /// Common Helper for consumed drugs grid
    /// </summary>
    public class StockConsumptionCommonHelper : BaseCommonHelper, IStockConsumptionCommonHelper
    {
        /// <summary>
        /// Adds no state of its own; it only passes the shared services to BaseCommonHelper.
        /// </summary>
        public StockConsumptionCommonHelper(DraleTecContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        /// <summary>
        /// Every matching row is loaded and sorted first, then paged in memory, so Total is the
        /// full count. For example, 120 rows with Skip 40 and Take 20 return rows 41 to 60 with
        /// Total 120.
        /// </summary>
        public async Task<SearchResponseViewModel> Search(StockConsumptionSearchModel model, int clinicId)
        {
            var all = await LoadCombinedRows(model, clinicId);
            return new SearchResponseViewModel
            {
                Total = all.Count,
                Data = all.Skip(model.Skip)
                          .Take(model.Take)
                          .ToList()
            };
        }

        /// <inheritdoc/>
        public async Task<List<StockConsumptionListItem>> GetAllRows(StockConsumptionSearchModel model, int clinicId)
        {
            // Returns the same merged and sorted list as Search, without paging.
            return await LoadCombinedRows(model, clinicId);
        }

        /// <summary>
        /// Fetches procedure rows + optional sales rows, merges them in memory, and
        /// sorts by date descending. The two sources have different parent shapes
        /// (OperationRecord vs SalesBill) so a single SQL union is not possible without
        /// adding a discriminator column everywhere — a simple in-memory merge is clean
        /// and fast enough for typical report volumes.
        /// </summary>
        private async Task<List<StockConsumptionListItem>> LoadCombinedRows(StockConsumptionSearchModel model, int clinicId)
        {
            // This rewrites the caller's model, and it must run before the queries are built
            // because their filters read these model properties.
            NormalizeDateRange(model);
            var procedureRows = await BuildProcedureRows(model, clinicId).ToListAsync();

            // When an operation filter is set, the sales query is not run and an empty list takes
            // its place.
            var salesRows = HasOperationFilter(model)
                ? new List<StockConsumptionListItem>()
                : await BuildSalesRows(model, clinicId);

            // OperationTime is compared as a string with null treated as empty, so an untimed row
            // sorts last within its date. OrderBy is stable, so on a full tie procedure rows stay
            // ahead of sales rows.
            return procedureRows.Concat(salesRows)
                                .OrderByDescending(s => s.OperationDate)
                                .ThenByDescending(s => s.OperationTime ?? string.Empty)
                                .ToList();
        }

        /// <inheritdoc/>
        public IQueryable<OperationRecordDrug> GenerateQuery(StockConsumptionSearchModel model, int clinicId)
        {
            // Like LoadCombinedRows, this also changes the caller's model before the query is
            // built.
            NormalizeDateRange(model);
            return BuildProcedureDrugQuery(model, clinicId);
        }

        /// <summary>
        /// From is moved to the start of its day and To to the last millisecond of its day, so the
        /// range includes both end days whole. A To value at 10:30 becomes 23:59:59.999 of that
        /// day. Running it again leaves the values unchanged.
        /// </summary>
        private static void NormalizeDateRange(StockConsumptionSearchModel model)
        {
            if (model.StockConsumptionDateFrom.HasValue)
                model.StockConsumptionDateFrom = DateTimeHelper.ChangeTime(model.StockConsumptionDateFrom.Value, 0, 0, 0, 0);

            if (model.StockConsumptionDateTo.HasValue)
                model.StockConsumptionDateTo = DateTimeHelper.ChangeTime(model.StockConsumptionDateTo.Value, 23, 59, 59, 999);
        }

        /// <summary>
        /// When the caller filters by operation or operation category, only procedure-linked
        /// drugs are relevant — sales bills have no operation concept, so the query returns
        /// early with an empty list instead of a second DB round-trip.
        /// </summary>
        private static bool HasOperationFilter(StockConsumptionSearchModel model) =>
            model.OperationList?.Count > 0 ||
            model.OperationCategoryList?.Count > 0;

        /// <summary>Selects procedure-linked drugs as <see cref="StockConsumptionListItem"/> projections.</summary>
        private IQueryable<StockConsumptionListItem> BuildProcedureRows(
            StockConsumptionSearchModel model, int clinicId) =>
            BuildProcedureDrugQuery(model, clinicId)
                .Select(s => new StockConsumptionListItem
                {
                    RowId                 = s.OperationRecordDrugId,
                    SourceType            = StockConsumptionSourceType.ProcedureDrug,
                    OperationRecordDrugId = s.OperationRecordDrugId,
                    OperationRecordId     = s.OperationRecordId,
                    DrugId                = s.DrugId,
                    DrugUnitId            = s.DrugUnitId,
                    ClinicStockId         = s.ClinicStockId,
                    Count                 = s.Count,
                    ExpirationDate        = s.ExpirationDate,
                    Notes                 = s.Notes,
                    DrugName              = s.Drug.Name,
                    DrugCompany           = s.Drug.DrugCompany == null ? null : s.Drug.DrugCompany.Name,
                    UnitName              = s.DrugUnit.Unit.Name,
                    PatientId             = s.OperationRecord.PatientId,
                    PatientName           = s.OperationRecord.Patient.FullName,
                    DoctorName            = s.OperationRecord.Doctor.Name,
                    DoctorId              = s.OperationRecord.DoctorId,
                    OperationDate         = s.OperationRecord.OperationDate,
                    OperationTime         = s.OperationRecord.OperationTime,
                    OperationName         = s.OperationRecord.Operation.Name,
                    BranchName            = s.OperationRecord.ClinicBranch.Name,
                    ClinicBranchId        = s.OperationRecord.ClinicBranchId,
                    StockName             = s.ClinicStock.Name,
                    OperationId           = s.OperationRecord.Operation.OperationId,
                    OperationCategoryId   = s.OperationRecord.Operation.OperationCategoryId,
                    CostInStore           = s.DrugUnit.Cost,
                });

        /// <summary>Selects sold SalesBillItems as <see cref="StockConsumptionListItem"/> projections, then fills OperationTime in memory from the bill's creation time.</summary>
        private async Task<List<StockConsumptionListItem>> BuildSalesRows(
            StockConsumptionSearchModel model, int clinicId)
        {
            // This projection is translated into one SQL select. Rows from a bill with no doctor
            // get a null DoctorName, and OperationName is always the literal "SalesBill".
            var rows = await BuildSalesItemQuery(model, clinicId)
                .Select(s => new StockConsumptionListItem
                {
                    RowId             = s.SalesBillItemId,
                    SourceType        = StockConsumptionSourceType.SalesBill,
                    SalesBillItemId   = s.SalesBillItemId,
                    SalesBillId       = s.SalesBillId,
                    DrugId            = s.DrugId,
                    DrugUnitId        = s.DrugUnitId,
                    Count             = s.Count,
                    ExpirationDate    = s.ExpirationDate,
                    Notes             = s.Notes,
                    DrugName          = s.Drug.Name,
                    DrugCompany       = s.Drug.DrugCompany == null ? null : s.Drug.DrugCompany.Name,
                    UnitName          = s.DrugUnit.Unit.Name,
                    PatientId         = s.SalesBill.PatientId,
                    PatientName       = s.SalesBill.Patient.FullName,
                    DoctorName        = s.SalesBill.Doctor != null ? s.SalesBill.Doctor.Name : null,
                    DoctorId          = s.SalesBill.DoctorId,
                    OperationDate     = s.SalesBill.ReleaseDate,
                    OperationName     = "SalesBill",
                    BranchName        = s.SalesBill.ClinicBranch.Name,
                    ClinicBranchId    = s.SalesBill.ClinicBranchId,
                    StockName         = s.SalesBill.ClinicStock.Name,
                    CreatedAt         = s.SalesBill.CreatedDate,
                    CostInStore       = s.DrugUnit.Cost,
                })
                .ToListAsync();

            // OperationTime is filled after ToListAsync, so the formatting runs in memory. A bill
            // created at 14:05:33 gets "14:05", a zero-padded 24-hour value.
            foreach (var r in rows)
                r.OperationTime = r.CreatedAt.ToString("HH:mm");

            return rows;
        }

        // ── queryable builders — return the IQueryable so GenerateQuery can expose it unchanged ──

        private IQueryable<OperationRecordDrug> BuildProcedureDrugQuery(
            StockConsumptionSearchModel model, int clinicId)
        {
            // The clinic filter always applies first, so every later filter works within this
            // clinic's records only.
            var query = db.OperationRecordDrugs
                .Where(d => d.ClinicId == clinicId);

            // A null or empty list adds no filter, because null?.Count > 0 is false.
            if (model.ClinicBranchList?.Count > 0)
                query = query.Where(d => model.ClinicBranchList.Contains(d.OperationRecord.ClinicBranchId));

            if (model.DoctorList?.Count > 0)
                query = query.Where(d => model.DoctorList.Contains(d.OperationRecord.DoctorId));

            // With a company filter set, drugs that have no company are excluded.
            if (model.DrugCompanyList?.Count > 0)
                query = query.Where(d => d.Drug.DrugCompanyId != null &&
                                         model.DrugCompanyList.Contains(d.Drug.DrugCompanyId.Value));

            // The operation and category filters exist only on the procedure side, which is why
            // LoadCombinedRows skips sales rows when either is set.
            if (model.OperationList?.Count > 0)
                query = query.Where(d => model.OperationList.Contains(d.OperationRecord.OperationId));

            if (model.OperationCategoryList?.Count > 0)
                query = query.Where(d => d.OperationRecord.Operation.OperationCategoryId != null &&
                                         model.OperationCategoryList.Contains(d.OperationRecord.Operation.OperationCategoryId.Value));

            query = ApplyProcedureDateFilter(query, model);

            // The query comes back without tracking, so entities read through GenerateQuery are
            // not tracked by the context.
            return query.AsNoTracking();
        }

        private IQueryable<SalesBillItem> BuildSalesItemQuery(
            StockConsumptionSearchModel model, int clinicId)
        {
            // Sales items are scoped by their own ClinicId field, not by the bill's.
            var query = db.SalesBillItems
                .Where(d => d.ClinicId == clinicId);

            if (model.ClinicBranchList?.Count > 0)
                query = query.Where(d => model.ClinicBranchList.Contains(d.SalesBill.ClinicBranchId));

            // With a doctor filter set, bills that have no doctor are excluded.
            if (model.DoctorList?.Count > 0)
                query = query.Where(d => d.SalesBill.DoctorId != null &&
                                         model.DoctorList.Contains(d.SalesBill.DoctorId.Value));

            if (model.DrugCompanyList?.Count > 0)
                query = query.Where(d => d.Drug.DrugCompanyId != null &&
                                         model.DrugCompanyList.Contains(d.Drug.DrugCompanyId.Value));

            query = ApplySalesDateFilter(query, model);

            return query.AsNoTracking();
        }

        /// <summary>
        /// Both bounds are inclusive on OperationDate; a missing bound leaves that side open, and
        /// with no bounds the query is returned unchanged.
        /// </summary>
        private static IQueryable<OperationRecordDrug> ApplyProcedureDateFilter(
            IQueryable<OperationRecordDrug> query, StockConsumptionSearchModel model)
        {
            if (model.StockConsumptionDateFrom != null && model.StockConsumptionDateTo != null)
                return query.Where(d => d.OperationRecord.OperationDate >= model.StockConsumptionDateFrom &&
                                        d.OperationRecord.OperationDate <= model.StockConsumptionDateTo);
            if (model.StockConsumptionDateFrom != null)
                return query.Where(d => d.OperationRecord.OperationDate >= model.StockConsumptionDateFrom);
            if (model.StockConsumptionDateTo != null)
                return query.Where(d => d.OperationRecord.OperationDate <= model.StockConsumptionDateTo);
            return query;
        }

        /// <summary>
        /// Same rules as the procedure filter, applied to the bill's ReleaseDate, which is also the
        /// date shown for sales rows.
        /// </summary>
        private static IQueryable<SalesBillItem> ApplySalesDateFilter(
            IQueryable<SalesBillItem> query, StockConsumptionSearchModel model)
        {
            if (model.StockConsumptionDateFrom != null && model.StockConsumptionDateTo != null)
                return query.Where(d => d.SalesBill.ReleaseDate >= model.StockConsumptionDateFrom &&
                                        d.SalesBill.ReleaseDate <= model.StockConsumptionDateTo);
            if (model.StockConsumptionDateFrom != null)
                return query.Where(d => d.SalesBill.ReleaseDate >= model.StockConsumptionDateFrom);
            if (model.StockConsumptionDateTo != null)
                return query.Where(d => d.SalesBill.ReleaseDate <= model.StockConsumptionDateTo);
            return query;
        }
    }
}
