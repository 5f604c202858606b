using DraleTecCore.Models.PatientSection;

namespace DraleTecCore.Models.PatientSection.PatientPackageSection;

/// <summary>The same filters as a patient-money transaction search.</summary>
public class PatientMoneyPackageSearchModel : PatientMoneyTransactionSearchModel
{
}
