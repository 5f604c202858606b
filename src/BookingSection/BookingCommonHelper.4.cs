using DraleTecModel.BookingSection;
using DraleTecModel.HelperClass;
using DraleTecModel.ViewModels.BookingSection;
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DraleTecCore.Models;
using DraleTecCore.Models.BookingSection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace BeldaRex.BookingSection
{
    public class BookingCommonHelper : BaseCommonHelper, IBookingCommonHelper
    {
        public async Task<List<object>> GetBookingDetailsbyClinicId(int ClinicId)
        {
            return null;

        }
        public async Task<SearchResponseViewModel> SearchPatientBookingDetailDoctorAsync(int clinicId, BookingSearchModel model, int? restrictedDoctorId = null)
        {
            var searchResponses = new SearchResponseViewModel();
            IQueryable<Booking> query = _dbContext.Bookings.Where(b =>
                ( !model.DoctorId.HasValue || b.DoctorId == model.DoctorId) &&
                ( !model.TreatmentId.HasValue || b.TreatmentId == model.TreatmentId) &&
                ( !model.BookingForPerson.HasValue || b.BookingForPerson == model.BookingForPerson) &&
                ( string.IsNullOrWhiteSpace(model.KeyWord) || ((b.FirstName!=null? b.FirstName.Contains(model.KeyWord) : false) ||
                (b.LastName != null ? b.LastName.Contains(model.KeyWord) : false) || (b.MobileNo != null ? b.MobileNo.Contains(model.KeyWord) : false)) ) &&
                ( string.IsNullOrWhiteSpace(model.Status) || b.Status == model.Status ) );

            if (restrictedDoctorId.HasValue)
            {
                query = query.Where(b => b.DoctorId == restrictedDoctorId.Value);
            }
          
            int totalRecords = await query.CountAsync();

            var results = await query.Skip(model.Skip).Take(model.PageSize).Select(b => new
            {
                b.Id,
                b.BranchId,
                b.AppointmnetDate,
                ImagePath =  b.ClinicPatientAppointment.FirstOrDefault() != null ? b.ClinicPatientAppointment.FirstOrDefault().GetImagePath : null,
                NextAppointmentDate = b.BookingDetail.FirstOrDefault() != null ? b.BookingDetail.FirstOrDefault().AppointmnetDate.Value : (DateTime?)null,
                b.Status,
                TreatmentId = b.Treatment != null ? b.Treatment.Id : (int?)null,
                TreatmentName = b.Treatment != null ? b.Treatment.Name : null,
                b.DoctorId,
                DoctorName = b.Doctor != null ? (b.Doctor.FirstName != null ? b.Doctor.FirstName + " " : "") + (b.Doctor.LastName != null ? b.Doctor.LastName : "") : null,
                DoctorEncryptedUserId = b.Doctor != null ? CommonHelper.Encrypt(b.Doctor.CreatedById.ToString()) : null,
                b.BookingForPerson,
                FirstName = b.FirstName ??( b.ClinicPatientAppointment.FirstOrDefault() != null ? b.ClinicPatientAppointment.FirstOrDefault().PatientFirstName : null),
                LastName = b.LastName ??( b.ClinicPatientAppointment.FirstOrDefault() != null ? b.ClinicPatientAppointment.FirstOrDefault().PatientLastName : null),
                MobileNo = b.MobileNo ??( b.ClinicPatientAppointment.FirstOrDefault() != null ? b.ClinicPatientAppointment.FirstOrDefault().ContactNumber : null),
                b.Email,
                b.Country,
                b.CountryCode,
                b.Whatsapp
            }).ToListAsync();

            var list = new List<SearchDataModel>();
            foreach (dynamic record in results)
            {
            
                SearchDataModel s = new SearchDataModel
                {
                    Id = record.Id,
                    BranchId = record.BranchId,
                    ImagePath = record.ImagePath,
                    NextAppointmentDate = record.NextAppointmentDate,
                    Status = record.Status,
                    TreatmentId = record.TreatmentId,
                    DoctorId = record.DoctorId,
                    DoctorName = record.DoctorName,
                    DoctorEncryptedUserId = record.DoctorEncryptedUserId,
                    BookingPersonId = record.BookingForPerson   ,
                    CountryCode  = record.CountryCode,
                    WhatsappNo  = record.Whatsapp ??record.MobileNo,

                    Country  = record.Country,
                    Email = record.Email,
                    PatientMobileNo = record.MobileNo,
                    PatientLastName = record.LastName,
                    PatientFirstName = record.FirstName,
                    AppointmnetDate = record.AppointmnetDate,
                    
                };
                list.Add(s);
            }

            searchResponses.data = list;
            searchResponses.RecordFiltered = totalRecords;

            return searchResponses;
        }
    }
}
