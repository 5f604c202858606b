/*
 * Entity Framework Core context for the clinic database. Each DbSet property exposes one entity
 * table. OnModelCreating seeds fixed lookup rows for booking statuses, medical record types and
 * diagram body zones. The sets are expression-bodied calls to Set<T>(), so no field holds them.
 * Types reached only through navigation properties, such as BookingStatus, Treatment or
 * BundleItem, still become tables because an entity in a set refers to them. Seeded rows take
 * their keys from enum casts or fixed numbers, so migrations insert or update exactly those rows.
 */
using DraleTecCore.Enums.Table;
using DraleTecModel.BookingSection;
using DraleTecModel.BundleSection;
using DraleTecModel.ClinicSection;
using DraleTecModel.ClinicUserSection;
using DraleTecModel.MedicalOperationSection;
using DraleTecModel.MedicalOperationSection.CosmeticSection;
using DraleTecModel.MedicalOperationSection.InjectionMap;
using DraleTecModel.MedicalStaffSection;
using DraleTecModel.OperationRecordSection;
using DraleTecModel.OperationSection;
using DraleTecModel.PatientSection;
using DraleTecModel.PatientSection.PatientBundleSection;
using DraleTecModel.PatientSection.PatientPackageSection;
using DraleTecModel.StockTransactionSection;
using DraleTecModel.StockTransactionSection.Sales;
using DraleTecModel.UserSection;
using Microsoft.EntityFrameworkCore;
using static DraleTecCore.Enums.BookingEnum;

namespace DraleTecModel;

/// <summary>
/// The clinic database. The caller picks the provider through the options it hands in.
/// </summary>
public class DraleTecContext : DbContext
{
    /// <summary>
    /// The options carry the provider and connection string. The generic
    /// DbContextOptions&lt;DraleTecContext&gt; ties them to this context type when several contexts
    /// are registered.
    /// </summary>
    public DraleTecContext(DbContextOptions<DraleTecContext> options) : base(options)
    {
    }

    /// <summary>
    /// Both config sets key their JSON documents by a type enum, which EF Core stores as its
    /// underlying integer unless configured otherwise.
    /// </summary>
    public DbSet<ClinicConfig> ClinicConfigs => Set<ClinicConfig>();
    public DbSet<ClinicUserConfig> ClinicUserConfigs => Set<ClinicUserConfig>();
    public DbSet<ClinicBranch> ClinicBranches => Set<ClinicBranch>();
    public DbSet<ClinicRoom> ClinicRooms => Set<ClinicRoom>();
    public DbSet<ClinicLocker> ClinicLockers => Set<ClinicLocker>();
    public DbSet<ClinicOffer> ClinicOffer => Set<ClinicOffer>();
    public DbSet<ClinicUser> ClinicUsers => Set<ClinicUser>();
    public DbSet<DoctorUser> DoctorUsers => Set<DoctorUser>();
    public DbSet<PatientUser> PatientUsers => Set<PatientUser>();
    public DbSet<Manger> Mangers => Set<Manger>();
    public DbSet<Doctor> Doctors => Set<Doctor>();
    /// <summary>
    /// Doctor, operation and category are each nullable, so finding a procedure's minutes means
    /// picking the most specific matching row in the query; no precedence is configured here.
    /// </summary>
    public DbSet<DoctorOperationTime> DoctorOperationTimes => Set<DoctorOperationTime>();
    public DbSet<DoctorWorkingTime> DoctorWorkingTimes => Set<DoctorWorkingTime>();
    /// <summary>
    /// Reading a doctor's hours on a date needs this set and DoctorWorkingTimes together. The two
    /// mark every branch differently: BranchId null in working times, 0 in exceptions.
    /// </summary>
    public DbSet<DoctorWorkingTimeException> DoctorWorkingTimeExceptions => Set<DoctorWorkingTimeException>();
    public DbSet<Patient> Patients => Set<Patient>();
    public DbSet<PatientMoneyTransaction> PatientMoneyTransactions => Set<PatientMoneyTransaction>();
    public DbSet<PatientMoneyPackage> PatientMoneyPackages => Set<PatientMoneyPackage>();
    /// <summary>
    /// PatientId can be null for walk-in bookings, so a join to Patients must be a left join to
    /// keep those rows.
    /// </summary>
    public DbSet<Booking> Bookings => Set<Booking>();
    /// <summary>
    /// A log row's BookingStatusId is a plain int with no navigation, so no relationship to the
    /// seeded BookingStatus rows is set up by convention.
    /// </summary>
    public DbSet<BookingStatusLog> BookingStatusLogs => Set<BookingStatusLog>();
    public DbSet<BookingAction> BookingActions => Set<BookingAction>();
    public DbSet<Operation> Operations => Set<Operation>();
    public DbSet<OperationRecord> OperationRecords => Set<OperationRecord>();
    public DbSet<OperationRecordDrug> OperationRecordDrugs => Set<OperationRecordDrug>();
    public DbSet<ReturnedOperationRecordReceipt> ReturnedOperationRecordReceipts => Set<ReturnedOperationRecordReceipt>();
    public DbSet<Drug> Drugs => Set<Drug>();
    public DbSet<SalesBill> SalesBills => Set<SalesBill>();
    public DbSet<SalesBillItem> SalesBillItems => Set<SalesBillItem>();
    /// <summary>
    /// No set is declared for BundleItem; its rows are reached through Bundle.BundleItem or
    /// Set&lt;BundleItem&gt;().
    /// </summary>
    public DbSet<Bundle> Bundles => Set<Bundle>();
    public DbSet<PatientBundle> PatientBundles => Set<PatientBundle>();
    /// <summary>
    /// MedicalOperationTypeId is a required key to the seeded MedicalOperationType rows below, so a
    /// record with any other type id fails the foreign key.
    /// </summary>
    public DbSet<MedicalOperation> MedicalOperations => Set<MedicalOperation>();
    public DbSet<MedicalOperationDoctorLog> MedicalOperationDoctorLogs => Set<MedicalOperationDoctorLog>();
    public DbSet<MedicalOperationClinicBranchLog> MedicalOperationClinicBranchLogs => Set<MedicalOperationClinicBranchLog>();
    public DbSet<MP_Laser> MP_Lasers => Set<MP_Laser>();
    /// <summary>
    /// PatientInjectionMark has a required BodyZone navigation. Dropping a seeded zone that marks
    /// still use would therefore break their foreign key.
    /// </summary>
    public DbSet<BodyZone> BodyZones => Set<BodyZone>();
    public DbSet<PatientInjectionMark> PatientInjectionMarks => Set<PatientInjectionMark>();
    public DbSet<DietHistoryBodyZone> DietHistoryBodyZones => Set<DietHistoryBodyZone>();

    /// <summary>
    /// Runs when EF Core builds the model. HasData rows become part of migrations and must set
    /// their primary keys explicitly, which is why every id below is an enum cast or a fixed
    /// number.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Lookup rows the jobs rely on: a booking's status and a medical record's type are
        // foreign keys to these.
        modelBuilder.Entity<BookingStatus>().HasData(
            new BookingStatus { BookingStatusId = (int)BookingStatusEnum.Initial, NameEn = "Booked", NameAr = "محجوز", Color = "#6c757d", Icon = "fa-calendar" },
            new BookingStatus { BookingStatusId = (int)BookingStatusEnum.Done, NameEn = "Done", NameAr = "تم", Color = "#198754", Icon = "fa-check" },
            new BookingStatus { BookingStatusId = (int)BookingStatusEnum.WaitingPayment, NameEn = "Waiting payment", NameAr = "في انتظار الدفع", Color = "#fd7e14", Icon = "fa-money-bill" },
            new BookingStatus { BookingStatusId = (int)BookingStatusEnum.WaitingPatient, NameEn = "Waiting", NameAr = "في الانتظار", Color = "#ffc107", Icon = "fa-hourglass" },
            new BookingStatus { BookingStatusId = (int)BookingStatusEnum.Serviced, NameEn = "Serviced", NameAr = "تمت الخدمة", Color = "#20c997", Icon = "fa-user-check" },
            new BookingStatus { BookingStatusId = (int)BookingStatusEnum.Finished, NameEn = "Finished", NameAr = "منتهي", Color = "#0d6efd", Icon = "fa-flag-checkered" },
            new BookingStatus { BookingStatusId = (int)BookingStatusEnum.InSession, NameEn = "In session", NameAr = "في الجلسة", Color = "#dc3545", Icon = "fa-user-doctor" });

        // The ids are casts of MedicalOperationTypeEnum, so those enum values must not change. A
        // changed value makes the next migration drop the old row and insert a new one, while
        // records still hold the old id. Contorller and Url are left null on all four rows.
        modelBuilder.Entity<MedicalOperationType>().HasData(
            new MedicalOperationType { MedicalOperationTypeId = (int)MedicalOperationTypeEnum.Medical, NameEn = "Medical", NameAr = "باطنة" },
            new MedicalOperationType { MedicalOperationTypeId = (int)MedicalOperationTypeEnum.Obstetrics, NameEn = "Obstetrics", NameAr = "توليد" },
            new MedicalOperationType { MedicalOperationTypeId = (int)MedicalOperationTypeEnum.Obesity, NameEn = "Obesity", NameAr = "سمنة" },
            new MedicalOperationType { MedicalOperationTypeId = (int)MedicalOperationTypeEnum.Infertility, NameEn = "Infertility", NameAr = "عقم" });

        // The zones of the face and body diagram: every clinic shares them, no job adds them, and
        // an injection mark is a foreign key to one. A plain set; SvgPathId names the drawing's shape.
        modelBuilder.Entity<BodyZone>().HasData(
            new BodyZone { BodyZoneId = 1, Code = "FOREHEAD", NameEn = "Forehead", NameAr = "الجبهة", View = 1, RegionGroup = "Upper face", SvgPathId = "zone-forehead", SortOrder = 1, IsActive = true },
            new BodyZone { BodyZoneId = 2, Code = "GLABELLA", NameEn = "Glabella", NameAr = "ما بين الحاجبين", View = 1, RegionGroup = "Upper face", SvgPathId = "zone-glabella", SortOrder = 2, IsActive = true },
            new BodyZone { BodyZoneId = 3, Code = "CROWS_FEET", NameEn = "Crow's feet", NameAr = "خطوط حول العين", View = 2, RegionGroup = "Upper face", SvgPathId = "zone-crows-feet", SortOrder = 3, IsActive = true },
            new BodyZone { BodyZoneId = 4, Code = "LIPS", NameEn = "Lips", NameAr = "الشفاه", View = 1, RegionGroup = "Lower face", SvgPathId = "zone-lips", SortOrder = 4, IsActive = true },
            new BodyZone { BodyZoneId = 5, Code = "CHIN", NameEn = "Chin", NameAr = "الذقن", View = 1, RegionGroup = "Lower face", SvgPathId = "zone-chin", SortOrder = 5, IsActive = true },
            new BodyZone { BodyZoneId = 6, Code = "ABDOMEN", NameEn = "Abdomen", NameAr = "البطن", View = 1, RegionGroup = "Trunk", SvgPathId = "zone-abdomen", SortOrder = 6, IsActive = true },
            new BodyZone { BodyZoneId = 7, Code = "ARMS", NameEn = "Upper arms", NameAr = "الذراعان", View = 1, RegionGroup = "Limbs", SvgPathId = "zone-arms", SortOrder = 7, IsActive = true },
            new BodyZone { BodyZoneId = 8, Code = "THIGHS", NameEn = "Thighs", NameAr = "الفخذان", View = 1, RegionGroup = "Limbs", SvgPathId = "zone-thighs", SortOrder = 8, IsActive = true },
            new BodyZone { BodyZoneId = 9, Code = "BUTTOCKS", NameEn = "Buttocks", NameAr = "الأرداف", View = 3, RegionGroup = "Trunk", SvgPathId = "zone-buttocks", SortOrder = 9, IsActive = true });
    }
}
