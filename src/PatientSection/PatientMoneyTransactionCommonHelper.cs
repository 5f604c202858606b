/*
 * Pages a clinic's patient money transactions and attaches two kinds of receipt detail to each row
 * on the page. Search filters by notes, code, patient and a date range converted to the clinic's
 * business day, counts every match, and then loads one page projected into anonymous objects. It
 * passes that page's transaction ids and branch ids to LoadReturnedReceiptsByTransaction, which
 * returns the returned receipts grouped by transaction. The showUser flag controls, in both
 * methods, whether creator and modifier names and dates are included. Errors are logged through
 * the base helper; Search then returns null, while the loader returns the map as built so far.
 */
using DraleTecCore.Models;
using DraleTecCore.Models.PatientSection;
using DraleTecModel;
using DraleTecModel.ClinicSection;
using DraleTecModel.OperationRecordSection;
using DraleTecModel.PatientSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BeldaRex.PatientSection;

public class PatientMoneyTransactionCommonHelper : BaseCommonHelper, IPatientMoneyTransactionCommonHelper
{
    public PatientMoneyTransactionCommonHelper(
        DraleTecContext db,
        Chronicle.Services.IExternalApiLoggingService externalLogService,
        Chronicle.Services.IErrorLoggingService errorLogger,
        IHttpContextAccessor httpContextAccessor
        ) : base(
            db,
            externalLogService,
            errorLogger,
            httpContextAccessor)
    {
    }

    /// <summary>
    /// Total counts all matching transactions and Data holds only the page chosen by Skip and Take.
    /// Any exception produces null instead of an empty response.
    /// </summary>
    public async Task<SearchResponseViewModel> Search(PatientMoneyTransactionSearchModel model, int clinicId, bool showUser = false)
    {
        try
        {
            // The converted range is written back onto the model itself, so the caller's model
            // keeps the business-day dates after the call.
            var dbBusinessDayStartHour = await GetClinicDayStartHour(clinicId);
            (model.FromDate, model.ToDate) = ToBusinessDayRange(model.FromDate, model.ToDate, dbBusinessDayStartHour);

            // A null or empty filter field turns its condition off. Notes match as a substring and
            // both date bounds are inclusive. Sorting newest first comes before paging, so Skip
            // and Take walk back through time.
            var query = db.PatientMoneyTransactions.Where(s =>
                s.ClinicId == clinicId
                && (
                    string.IsNullOrEmpty(model.Notes)
                    || (s.Notes != null && s.Notes.Contains(model.Notes))
                )
                && (
                model.Code == null
                || s.Code == model.Code
                )
                && (
                model.PatientId == null
                || s.PatientId == model.PatientId
                )
                && (
                model.FromDate == null
                || s.TransactionDate >= model.FromDate
                )
                && (
                model.ToDate == null
                || s.TransactionDate <= model.ToDate
                )
            ).OrderByDescending(s => s.TransactionDate).AsNoTracking();

            // The count runs on the filtered query before Skip and Take, so it reports every match
            // rather than the page size.
            var dbCount = await query.CountAsync();

            // Missing branch, patient or locker names become an empty string, but missing creator
            // or modifier names stay null. ProcedureReceipts keeps only paid receipts (Paid > 0)
            // that are not tied to a money package, a bundle or a bundle item transfer.
            var dbData = await query
                .Skip(model.Skip)
                .Take(model.Take)
                .Select(s => new
                {
                    s.PatientMoneyTransactionId,
                    s.PatientVisaTypeId,
                    s.PatientId,
                    s.PayCash
                    ,
                    s.PayVisa
                    ,
                    s.Refund
                    ,
                    s.Notes,
                    s.TransactionDate,
                    s.Code,
                    s.ClinicBranchId,
                    ClinicBranch = s.ClinicBranch != null ? s.ClinicBranch.Name : "",
                    PatientName = s.Patient != null ? s.Patient.FullName : "",
                    VisaLocker = s.VisaLocker != null ? s.VisaLocker.Name : "",
                    CashLocker = s.CashLocker != null ? s.CashLocker.Name : "",
                    s.VisaClinicMoneyTransactionId,
                    s.CashClinicMoneyTransactionId,
                    s.CashLockerId,
                    s.VisaLockerId,
                    s.CreatedDate,
                    CreatedName = s.Created != null ? s.Created.Name : null,
                    s.ModifiedDate,
                    ModifiedName = s.Modified != null ? s.Modified.Name : null,
                    ProcedureReceipts = s.OperationRecordReceipt
                        .Where(r => r.PatientMoneyPackageId == null
                                    && r.PatientBundleId == null
                                    && r.PatientBundleItemTransferId == null
                                    && r.Paid > 0)
                        .Select(r => new
                        {
                            r.OperationRecordReceiptId,
                            r.OperationRecordId,
                            OperationName = r.OperationRecord != null && r.OperationRecord.Operation != null
                                ? r.OperationRecord.Operation.Name
                                : "",
                            r.Paid
                        })
                        .ToList()
                })
                .ToListAsync();

            var patientMoneyTransactionIds = dbData.Select(p => p.PatientMoneyTransactionId).ToList();
            // The returned-receipt query does not load branches, so this map lets each returned
            // receipt carry the branch of its parent transaction.
            var branchByTx = dbData.ToDictionary(p => p.PatientMoneyTransactionId, p => p.ClinicBranchId);
            var returnsByTx = await LoadReturnedReceiptsByTransaction(
                clinicId,
                patientMoneyTransactionIds,
                showUser,
                branchByTx);

            // Rows are reshaped in memory so that user details can be left out when showUser is
            // false. A transaction with no returns gets an empty list, never null.
            var data = dbData.Select(p => new
            {
                p.PatientMoneyTransactionId,
                p.PatientVisaTypeId,
                p.PatientId,
                p.PayCash,
                p.PayVisa,
                p.Refund,
                p.Notes,
                p.TransactionDate,
                p.Code,
                p.ClinicBranchId,
                p.ClinicBranch,
                p.PatientName,
                p.VisaLocker,
                p.CashLocker,
                p.VisaClinicMoneyTransactionId,
                p.CashClinicMoneyTransactionId,
                p.CashLockerId,
                p.VisaLockerId,
                user = showUser ? new
                {
                    p.CreatedDate,
                    p.CreatedName,
                    p.ModifiedDate,
                    p.ModifiedName
                } : null,
                p.ProcedureReceipts,
                ReturnedReceipts = returnsByTx.GetValueOrDefault(p.PatientMoneyTransactionId) ?? new List<object>()
            }).ToList();

            return new SearchResponseViewModel
            {
                Total = dbCount,
                Data = data
            };
        }
        catch (Exception err)
        {
            // The logged model already holds the converted date range, not the values the caller
            // sent.
            await LogError(err, model);
            return null;
        }
    }

    /// <summary>
    /// Builds a map from transaction id to that transaction's returned receipts. Transactions with
    /// no returns have no key, and callers fill that gap themselves.
    /// </summary>
    private async Task<Dictionary<int, List<object>>> LoadReturnedReceiptsByTransaction(
        int clinicId,
        List<int> txIds,
        bool showUser,
        Dictionary<int, int> branchByTx)
    {
        var returnsByTx = new Dictionary<int, List<object>>();
        // An empty page skips the database call entirely.
        if (txIds.Count == 0)
        {
            return returnsByTx;
        }

        try
        {
            // Rows are scoped by clinic as well as by transaction id. The Contains over the
            // in-memory id list becomes a set-membership test in the generated SQL.
            var returnModels = await db.ReturnedOperationRecordReceipts
                .Where(r => r.ClinicId == clinicId
                            && txIds.Contains(r.PatientMoneyTransactionId))
                .AsNoTracking()
                .Select(m => new
                {
                    m.PatientMoneyTransactionId,
                    m.ReturnedOperationRecordReceiptId,
                    m.OperationRecordReceiptId,
                    m.OperationRecordId,
                    m.ClinicLockerId,
                    ClinicLocker = m.ClinicLocker != null ? m.ClinicLocker.Name : "",
                    m.ClinicMoneyTransactionId,
                    m.Code,
                    m.Money,
                    m.Notes,
                    m.TransactionDate,
                    OperationName = m.OperationRecord != null && m.OperationRecord.Operation != null
                        ? m.OperationRecord.Operation.Name
                        : "",
                    m.CreatedDate,
                    CreatedBy = m.Created != null ? m.Created.Name : null,
                    m.ModifiedDate,
                    ModifiedBy = m.Modified != null ? m.Modified.Name : null
                })
                .ToListAsync();

            // Grouping happens in memory. For example, three returns against transaction 7 become
            // one entry, 7 → list of three objects.
            foreach (var grp in returnModels.GroupBy(m => m.PatientMoneyTransactionId))
            {
                returnsByTx[grp.Key] = grp.Select(m => (object)new
                {
                    m.ReturnedOperationRecordReceiptId,
                    m.OperationRecordReceiptId,
                    m.OperationRecordId,
                    m.PatientMoneyTransactionId,
                    m.ClinicLockerId,
                    m.ClinicLocker,
                    ClinicBranchId = branchByTx.GetValueOrDefault(m.PatientMoneyTransactionId),
                    m.ClinicMoneyTransactionId,
                    m.Code,
                    m.Money,
                    m.Notes,
                    m.TransactionDate,
                    m.OperationName,
                    user = showUser ? new { m.CreatedBy, m.CreatedDate, m.ModifiedBy, m.ModifiedDate } : null
                }).ToList();
            }
        }
        catch (Exception err)
        {
            // The failure is logged with the clinic and the ids, and execution falls through. The
            // page then shows empty ReturnedReceipts instead of failing the whole search.
            await LogError(err, new { clinicId, txIds, context = "ReturnedOperationRecordReceipts" });
        }

        return returnsByTx;
    }
}
