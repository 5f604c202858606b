/*
 * Reads bookings from a caller-supplied query and turns each one into an anonymous object for
 * output, with its doctor, patient, status, room, branch, operations and audit fields. The query
 * is projected and loaded first. Each loaded row may then be rebuilt with creator and modifier
 * names taken from the caller's user dictionary. The result is a list of objects whose rows can
 * have two different shapes.
 */
using AutoMapper;
using DraleTecCore.Enums;
using DraleTecModel.BookingSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using DraleTecModel.ClinicSection;
using DraleTecModel.MedicalStaffSection;

namespace BeldaRex.BookingSection
{
    public partial class BookingCommonHelper : BaseCommonHelper, IBookingCommonHelper
    {
        /// <summary>
        /// The caller owns query, including its filters and ordering. userDict maps numeric user
        /// ids to display names and may be null. showUser turns on the creator and modifier
        /// enrichment. includeExtendedFields controls whether the extra reservation and status-log
        /// fields carry real values.
        /// </summary>
        public async Task<List<object>> GetBooking(IQueryable<Booking> query, Dictionary<int, string> userDict, bool showUser, bool includeExtendedFields)
        {
            // Each missing navigation (doctor, patient, classification, status, room, branch)
            // becomes a null nested object rather than an error. The branch comes from the room
            // when both the room and its branch exist; only otherwise is the booking's own branch
            // used. OperationList skips links whose Operation is null. When includeExtendedFields
            // is false, IsTime is fixed to true, ReservationNumber, ConfirmByMessage and
            // ReservationMessageSentDate are null, and BookingStatusLog is empty.
            var dataRes = await query.Select(booking => new
            {
                booking.BookingId,
                booking.Code,
                Doctor = booking.Doctor != null ? new
                {
                    booking.DoctorId,
                    booking.Doctor.Name,
                    booking.Doctor.Code
                } : null,
                Patient = booking.Patient != null ? new
                {
                    booking.PatientId,
                    booking.Patient.FullName,
                    booking.Patient.Mobile,
                    booking.Patient.Code,
                    Classification = booking.Patient.PatientClassification != null ? new
                    {
                        booking.Patient.PatientClassification.Name,
                        booking.Patient.PatientClassification.Icon,
                        booking.Patient.PatientClassification.Color
                    } : null,
                    Surname = booking.Patient.Surname != null ? booking.Patient.Surname.Name : null
                } : null,
                booking.PatientPhone,
                booking.PatientName,
                booking.Date,
                BookingStatus = booking.BookingStatus != null ? new
                {
                    booking.BookingStatusId,
                    booking.BookingStatus.Color,
                    booking.BookingStatus.NameEn,
                    booking.BookingStatus.NameAr,
                    booking.BookingStatus.Icon
                } : null,
                ClinicRoom = booking.ClinicRoom != null ? new
                {
                    booking.ClinicRoomId,
                    booking.ClinicRoom.Code,
                    booking.ClinicRoom.Name
                } : null,
                ClinicBranch = booking.ClinicRoom != null && booking.ClinicRoom.ClinicBranch != null ? new
                {
                    booking.ClinicRoom.ClinicBranchId,
                    booking.ClinicRoom.ClinicBranch.Code,
                    booking.ClinicRoom.ClinicBranch.Name,
                } : booking.ClinicBranch != null ? new
                {
                    booking.ClinicBranchId,
                    booking.ClinicBranch.Code,
                    booking.ClinicBranch.Name
                } : null,
                booking.EndTime,
                booking.StartTime,
                IsTime = includeExtendedFields ? booking.IsTime : true,
                ReservationNumber = includeExtendedFields ? booking.ReservationNumber : (int?)null,
                OperationList = booking.BookingOperation.Where(m => m.Operation != null).Select(m => new
                {
                    m.OperationId,
                    m.Operation.Name,
                    m.Operation.Color,
                    m.OperationRecordId,
                    m.BookingOperationId,
                }),
                booking.Notes,
                BookingStatusLog = includeExtendedFields ? (IEnumerable<object>)booking.BookingStatusLog.Select(m => new
                {
                    m.CreatedDate,
                    m.BookingStatusId,
                    m.Code,
                }) : Enumerable.Empty<object>(),
                ConfirmByMessage = includeExtendedFields ? booking.ConfirmByMessage : (bool?)null,
                ReservationMessageSentDate = includeExtendedFields ? booking.ReservationMessageSentDate : (System.DateTime?)null,
                CreatedByType = booking.CreatedByType,
                booking.CreatedId,
                booking.ModifiedId,
                booking.CreatedDate,
                booking.ModifiedDate,
                booking.ModifiedByType,
            }).ToListAsync();
            // This runs in memory on the rows ToListAsync has already loaded, so the dictionary
            // lookups and int.TryParse calls below never become part of the database query.
            return dataRes.Select(x => {
                // dynamic lets res hold either the original anonymous row or the rebuilt one,
                // which are different anonymous types.
                dynamic res = x;
                // With showUser false, every row keeps its raw CreatedId and ModifiedId fields.
                if (showUser)
                {
                    // Only rows whose CreatedByType is UserTypeEnum.UserTypeType get names. Rows
                    // of any other creator type pass through unchanged even when showUser is true.
                    switch (x.CreatedByType)
                    {
                        // The check uses only the creator type; ModifiedByType is not consulted
                        // before ModifiedBy is built from the same dictionary.
                        case UserTypeEnum.UserTypeType:
                            res = (object)new
                            {
                                // The same fields are copied in the same order, except that
                                // CreatedId and ModifiedId are replaced by the nested CreatedBy
                                // and ModifiedBy objects. Consumers must handle both shapes.
                                x.BookingId,
                                x.Code,
                                x.Doctor,
                                x.Patient,
                                x.PatientPhone,
                                x.PatientName,
                                x.Date,
                                x.BookingStatus,
                                x.ClinicRoom,
                                x.ClinicBranch,
                                x.EndTime,
                                x.StartTime,
                                x.IsTime,
                                x.ReservationNumber,
                                x.OperationList,
                                x.Notes,
                                x.BookingStatusLog,
                                x.ConfirmByMessage,
                                x.ReservationMessageSentDate,
                                x.CreatedByType,
                                CreatedBy = x.CreatedId != null ? (object)new
                                {
                                    // Name is set only when the id string parses as an integer
                                    // that is a key in userDict. For example, "17" with key 17
                                    // present gives that entry's name. "abc", an unknown number,
                                    // or a null dictionary all give a Name of null while UserId is
                                    // kept.
                                    UserId = x.CreatedId,
                                    Name = userDict != null && int.TryParse(x.CreatedId, out int createdId) && userDict.ContainsKey(createdId) ? userDict[createdId] : null,
                                } : null,
                                ModifiedBy = x.ModifiedId != null ? (object)new
                                {
                                    // Resolved by the same rule as CreatedBy, using ModifiedId. A
                                    // null ModifiedId makes the whole ModifiedBy object null.
                                    UserId = x.ModifiedId,
                                    Name = userDict != null && int.TryParse(x.ModifiedId, out int modifiedId) && userDict.ContainsKey(modifiedId) ? userDict[modifiedId] : null,
                                } : null,
                                x.CreatedDate,
                                x.ModifiedDate,
                                x.ModifiedByType,
                            };
                            // Leaves the switch with res now pointing at the rebuilt row.
                            break;
                        // Any other creator type keeps the row exactly as it was projected.
                        default: break;
                    }
                }
                // Returns either the original row or its rebuilt copy, so the list keeps the order
                // and count of the loaded bookings.
                return res;
            }).ToList();
        }
    }
}
