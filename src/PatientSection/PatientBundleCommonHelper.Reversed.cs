using Microsoft.EntityFrameworkCore;

namespace BeldaRex.PatientSection
{
    public partial class PatientBundleCommonHelper
    {
        /// <summary>
        /// Ids of the clinic's sold bundles that were refunded and whose refunds cover everything
        /// paid for them, so the sale is effectively undone and the searches hide it.
        /// </summary>
        private async Task<HashSet<int>> GetPatientBundleRootIdsEffectivelyReversedAsync(int clinicId)
        {
            var ids = await db.PatientBundles
                .Where(p => p.ClinicId == clinicId && p.ReturnedPatientBundle.Any() &&
                    p.ReturnedPatientBundle.Sum(r => r.RefundAmount) >= p.PatientBundlePayment.Sum(s => s.PaymentAmount))
                .Select(p => p.PatientBundleId)
                .ToListAsync();
            return ids.ToHashSet();
        }
    }
}
