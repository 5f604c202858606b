/*
 * Finds a clinic's bookings in two ways: a full date-ordered list, and a filtered, paged search
 * that gives one page of patient booking rows plus a total count. The search builds a single EF
 * Core query from optional criteria and counts the matches. It then fetches one page as anonymous
 * projections and copies each into a SearchDataModel. Patient name and phone come from the booking
 * itself when present, otherwise from the first linked ClinicPatientAppointment.
 */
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
    public partial class BookingCommonHelper : BaseCommonHelper, IBookingCommonHelper
    {
        /// <summary>
        /// Hands the clinic's bookings to GetBooking as an untracked query, sorted by date and then
        /// start time; the meaning of the null, false and true arguments is settled inside
        /// GetBooking.
        /// </summary>
        public async Task<List<object>> GetBookingDetailsbyClinicId(int ClinicId)
        {
            return await GetBooking(db.Bookings.AsNoTracking().Where(b => b.ClinicId == ClinicId).OrderBy(b => b.Date).ThenBy(b => b.StartTime), null, false, true);

        }
        public async Task<SearchResponseViewModel> SearchPatientBookingDetailDoctorAsync(int clinicId, BookingSearchModel model, int? restrictedDoctorId = null)
        {
            var searchResponses = new SearchResponseViewModel();
            // Each criterion left empty imposes no filter: a null DoctorId, TreatmentId or
            // BookingForPerson, a blank keyword, or a null or empty Status list. The keyword is a
            // substring match on patient name or phone, and null columns never match.
            IQueryable<Booking> query = db.Bookings.Where(b => b.ClinicId == clinicId &&
                ( !model.DoctorId.HasValue || b.DoctorId == model.DoctorId) &&
                ( !model.TreatmentId.HasValue || b.TreatmentId == model.TreatmentId) &&
                ( !model.BookingForPerson.HasValue || b.BookingForPerson == model.BookingForPerson) &&
                ( string.IsNullOrWhiteSpace(model.KeyWord) || ((b.PatientName!=null? b.PatientName.Contains(model.KeyWord) : false) ||
                (b.PatientPhone != null ? b.PatientPhone.Contains(model.KeyWord) : false)) ) &&
                ( model.Status == null || model.Status.Count == 0 || model.Status.Contains(b.BookingStatusId) ) );

            // This is ANDed on top of model.DoctorId, so asking for a different doctor than the
            // restricted one yields no rows and a zero total.
            if (restrictedDoctorId.HasValue)
            {
                query = query.Where(b => b.DoctorId == restrictedDoctorId.Value);
            }
          
            // Counting before Skip and Take makes the total cover every match, not just the
            // returned page.
            int totalRecords = await query.CountAsync();

            // BookingId breaks ties between bookings with the same date and start time, so pages
            // do not overlap or skip rows. For example, Skip 20 with Take 10 returns matches 21 to
            // 30.
            var results = await query.OrderBy(b => b.Date).ThenBy(b => b.StartTime).ThenBy(b => b.BookingId).Skip(model.Skip).Take(model.Take).Select(b => new
            {
                Id = b.BookingId,
                BranchId = b.ClinicBranchId,
                AppointmnetDate = b.Date,
                ImagePath =  b.ClinicPatientAppointment.FirstOrDefault() != null ? b.ClinicPatientAppointment.FirstOrDefault().GetImagePath : null,
                NextAppointmentDate = b.BookingDetail.FirstOrDefault() != null ? b.BookingDetail.FirstOrDefault().AppointmnetDate.Value : (DateTime?)null,
                Status = b.BookingStatusId,
                TreatmentId = b.Treatment != null ? b.Treatment.Id : (int?)null,
                TreatmentName = b.Treatment != null ? b.Treatment.Name : null,
                b.DoctorId,
                DoctorName = b.Doctor != null ? b.Doctor.Name : null,
                DoctorEncryptedUserId = b.Doctor != null ? CommonHelper.Encrypt(b.Doctor.CreatedId) : null,
                b.BookingForPerson,
                FirstName = b.PatientName ??( b.ClinicPatientAppointment.FirstOrDefault() != null ? b.ClinicPatientAppointment.FirstOrDefault().PatientFirstName : null),
                LastName = b.PatientName != null ? null : ( b.ClinicPatientAppointment.FirstOrDefault() != null ? b.ClinicPatientAppointment.FirstOrDefault().PatientLastName : null),
                MobileNo = b.PatientPhone ??( b.ClinicPatientAppointment.FirstOrDefault() != null ? b.ClinicPatientAppointment.FirstOrDefault().ContactNumber : null),
                b.Email,
                b.Country,
                b.CountryCode,
                b.Whatsapp
            }).ToListAsync();

            var list = new List<SearchDataModel>();
            foreach (dynamic record in results)
            {
            
                // A non-null booking PatientName fills FirstName and leaves LastName null, so a
                // booking named "Ann" gives first name "Ann" and no last name. The appointment's
                // first and last names are used only when PatientName is null.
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

            // Data holds at most Take rows, while Total counts all matching bookings.
            searchResponses.Data = list;
            searchResponses.Total = totalRecords;

            return searchResponses;
        }
    }
}
