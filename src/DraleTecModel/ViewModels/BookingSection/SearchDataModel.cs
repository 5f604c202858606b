/*
 * Carries one flat booking row for the search result, with doctor and patient contact details held
 * as plain fields rather than navigation objects.
 */
namespace DraleTecModel.ViewModels.BookingSection;

/// <summary>A booking row of the doctor's patient-booking search.</summary>
public class SearchDataModel
{
    public int Id { get; set; }
    public int BranchId { get; set; }
    public string? ImagePath { get; set; }
    /// <summary>
    /// NextAppointmentDate may be null, unlike AppointmnetDate; Status is a bare int.
    /// </summary>
    public DateTime? NextAppointmentDate { get; set; }
    public int Status { get; set; }
    public int? TreatmentId { get; set; }
    public int DoctorId { get; set; }
    public string? DoctorName { get; set; }
    public string? DoctorEncryptedUserId { get; set; }
    public int? BookingPersonId { get; set; }
    public string? CountryCode { get; set; }
    public string? WhatsappNo { get; set; }
    public string? Country { get; set; }
    public string? Email { get; set; }
    public string? PatientMobileNo { get; set; }
    public string? PatientLastName { get; set; }
    public string? PatientFirstName { get; set; }
    public DateTime AppointmnetDate { get; set; }
}
