using DraleTecCore.Models;
using DraleTecCore.Models.PatientSection;

namespace BeldaRex.PatientSection;

/// <summary>Money patients paid or got back at the desk.</summary>
public interface IPatientMoneyTransactionCommonHelper
{
    Task<SearchResponseViewModel> Search(PatientMoneyTransactionSearchModel model, int clinicId, bool showUser = false);
}
