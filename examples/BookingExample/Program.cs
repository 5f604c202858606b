// A caller of BeldaRex: books a visit through BookingCommonHelper.Insert, finds it through Search
// and prints what comes back. The database comes from BELDAREX_EXAMPLE_DB (scripts/example.sh).
using BeldaRex.BookingSection;
using Chronicle.Services;
using DraleTecCore.Enums;
using DraleTecModel;
using DraleTecModel.BookingSection;
using DraleTecModel.ClinicSection;
using DraleTecModel.MedicalStaffSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

// SQL Server keeps no kind on a DateTime; this makes PostgreSQL do the same.
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
// A missing variable stops the program here, before any database work.
var connection = Environment.GetEnvironmentVariable("BELDAREX_EXAMPLE_DB")
    ?? throw new InvalidOperationException("Set BELDAREX_EXAMPLE_DB to a PostgreSQL connection string.");
using var db = new DraleTecContext(new DbContextOptionsBuilder<DraleTecContext>().UseNpgsql(connection).Options);
// EnsureCreated builds the tables from the context's model when the database lacks them and leaves
// an existing schema as it is; it applies no migrations.
db.Database.EnsureCreated();

const int clinicId = 1;
var branch = new ClinicBranch { ClinicId = clinicId, Name = "Main branch" };
var doctor = new Doctor { ClinicId = clinicId, Name = "Dr Rami" };
db.AddRange(branch, doctor);
// Saving first gives branch and doctor their database keys, which the booking below refers to;
// each run adds another branch and doctor.
db.SaveChanges();

// Built by hand without a container: the null loggers drop all output, and the accessor has no
// HTTP request behind it in a console program.
var helper = new BookingCommonHelper(db,
    new ExternalApiLoggingService(new ClientFactory(), NullLogger<ExternalApiLoggingService>.Instance),
    new ErrorLoggingService(NullLogger<ErrorLoggingService>.Instance),
    new HttpContextAccessor());

// UserTypeEnum.ClinicUser marks "reception-1" as an id from the clinic-user table.
var booking = await helper.Insert(new Booking
{
    Date = DateTime.Today,
    StartTime = new TimeSpan(10, 30, 0),
    DoctorId = doctor.DoctorId,
    ClinicBranchId = branch.ClinicBranchId,
    PatientName = "Sara Ali",
    PatientPhone = "0500000001",
    BookingStatusId = (int)BookingEnum.BookingStatusEnum.Initial
}, new List<int>(), clinicId, UserTypeEnum.ClinicUser, "reception-1");
Console.WriteLine($"Booked: id {booking.BookingId}, code {booking.Code}, search name {booking.SearchPatientName}");

// Skip and Take keep their defaults of 0 and 10, so Data holds at most the first ten rows while
// Total counts every match.
var found = await helper.Search(new() { PatientName = "sara", DateFrom = DateTime.Today, DateTo = DateTime.Today }, clinicId);
Console.WriteLine($"Search found {found.Total}:");
Console.WriteLine(JsonConvert.SerializeObject(found.Data, Formatting.Indented));

sealed class ClientFactory : IHttpClientFactory
{
    /// <summary>
    /// Ignores the name and returns a new HttpClient on each call.
    /// </summary>
    public HttpClient CreateClient(string name) => new();
}
