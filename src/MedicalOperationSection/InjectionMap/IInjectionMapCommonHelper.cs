using DraleTecCore.Models.MedicalOperationSection.InjectionMap;

namespace BeldaRex.MedicalOperationSection.InjectionMap;

/// <summary>The face and body diagram: its zones, a patient's injection marks and a diet record's zones.</summary>
public interface IInjectionMapCommonHelper
{
    Task<List<BodyZoneViewModel>> GetAllZones();
    Task<List<PatientInjectionMarkViewModel>?> GetMarksByPatient(PatientInjectionMarkSearchModel model, int clinicId);
    Task<List<PatientInjectionMarkViewModel>?> GetMarksByMedicalOperation(int medicalOperationId, int clinicId);
    Task<bool> SaveMarksForMedicalOperation(SavePatientInjectionMarksModel model, int clinicId, string userId, DraleTecCore.Enums.UserTypeEnum userType);
    Task<List<int>?> GetDietZones(int medicalOperationId, int clinicId);
    Task<bool> SaveDietZones(SaveDietHistoryBodyZonesModel model, int clinicId);
}
