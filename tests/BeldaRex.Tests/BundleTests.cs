/*
 * Integration tests for the bundle, patient bundle, money package and money transaction search
 * helpers, each run on a database context from the shared DatabaseFixture. Every test builds its
 * own rows under a new clinic id and passes that id to the helper. It then reads the returned Data
 * as JSON rows through Rows, Ids and J, so results compare as plain strings. NewWorld lays down
 * branches, patients, a user with a doctor, a procedure record and a locker. Sell adds four
 * patient bundle sales on top, which the search, both exports and the most-used report then read.
 * The expected figures come from the amounts set in Sell and in each test.
 */
using BeldaRex.BundleSection;
using BeldaRex.PatientSection;
using DraleTecCore.Enums;
using DraleTecCore.Enums.Table;
using static DraleTecCore.Enums.Table.PatientBundleStatusEnum;
using DraleTecCore.Models;
using DraleTecCore.Models.BundleSection;
using DraleTecCore.Models.PatientSection;
using DraleTecCore.Models.PatientSection.PatientBundleSection;
using DraleTecCore.Models.PatientSection.PatientPackageSection;
using DraleTecModel;
using DraleTecModel.BundleSection;
using DraleTecModel.ClinicSection;
using DraleTecModel.ClinicUserSection;
using DraleTecModel.MedicalStaffSection;
using DraleTecModel.OperationRecordSection;
using DraleTecModel.OperationSection;
using DraleTecModel.PatientSection;
using DraleTecModel.PatientSection.PatientBundleSection;
using DraleTecModel.PatientSection.PatientPackageSection;
using DraleTecModel.StockTransactionSection.Sales;
using Newtonsoft.Json.Linq;

namespace BeldaRex.Tests;

/// <summary>
/// Shares one DatabaseFixture across the class; each test opens its own context from it and
/// disposes it when the test ends.
/// </summary>
public class BundleTests(DatabaseFixture fixture) : IClassFixture<DatabaseFixture>
{
    /// <summary>
    /// Supplies the loggers and HTTP context accessor that every helper constructor here takes.
    /// </summary>
    private readonly Services s = new();
    private static JArray Rows(SearchResponseViewModel r) => JArray.FromObject(r.Data);
    /// <summary>
    /// Serializes without indentation, so decimals read back as in "[2.0,3.0]" and a whole array
    /// compares as one string.
    /// </summary>
    private static string J(IEnumerable<JToken> t) => new JArray(t).ToString(Newtonsoft.Json.Formatting.None);
    /// <summary>
    /// Joins the given column of each row with commas in result order, so an assertion on it checks
    /// both membership and order.
    /// </summary>
    private static string Ids(JArray rows, string key) => string.Join(",", rows.Select(r => r[key]));
    /// <summary>
    /// Every timestamp falls at minute 30 of one fixed year, so D(3, 10) is 00:30, and a filter
    /// bounded by that value must still cover later hours of the day to match a 15:30 sale.
    /// </summary>
    private static DateTime D(int m, int d, int h = 0) => new(2025, m, d, h, 30, 0);

    /// <summary>
    /// Holds the entities one test sets up, so its assertions can reach their generated ids after
    /// SaveChanges.
    /// </summary>
    private sealed class World
    {
        public int Clinic;
        public ClinicBranch Main, North;
        public Patient Sara, Omar;
        public ClinicUser User;
        public OperationRecord Record;
        public ClinicLocker Safe;
        public Bundle Glow;
        public PatientBundle Sold, Empty, Reversed, Partial;
    }

    /// <summary>
    /// Takes a fresh clinic id, so rows left by other tests in the fixture database fall outside
    /// every clinic-scoped search. Sara, the doctor and the Laser operation are not listed in
    /// AddRange; they are tracked through the graph reached from Record and User.
    /// </summary>
    private static World NewWorld(DraleTecContext db)
    {
        var c = DatabaseFixture.NewClinicId();
        var w = new World { Clinic = c, Main = new() { ClinicId = c, Name = "Main" }, North = new() { ClinicId = c, Name = "North" }, Safe = new() { ClinicId = c, Name = "Safe" },
            Sara = new() { ClinicId = c, FirstName = "Sara", FullName = "Sara Ali" }, Omar = new() { ClinicId = c, FirstName = "Omar", FullName = "Omar Zaki" },
            User = new() { Id = Guid.NewGuid().ToString(), ClinicId = c, Name = "Mona", Doctor = new Doctor { ClinicId = c, Name = "Dr Mona" } } };
        w.Record = new() { ClinicId = c, Patient = w.Sara, Doctor = w.User.Doctor, ClinicBranch = w.Main, Operation = new Operation { ClinicId = c, Name = "Laser" } };
        db.AddRange(w.Main, w.North, w.Omar, w.User, w.Record, w.Safe);
        // Saving here fills the generated ids, such as ClinicBranchId and PatientId, that Sell and
        // the tests read back.
        db.SaveChanges();
        return w;
    }

    [Fact]
    public async Task BundleSearch()
    {
        using var db = fixture.CreateContext();
        var w = NewWorld(db);
        // Face is saved first because the child bundle below needs its generated BundleId as
        // ParentId.
        var face = new Bundle { ClinicId = w.Clinic, Name = "Glow Face", IsActive = true, ShowToPatient = true };
        db.Add(face);
        db.SaveChanges();
        // Glow Body leaves IsActive unset, which the IsActive = false filter below relies on. The
        // two PatientBundle rows make face's BookingBundle count 2.
        db.AddRange(new Bundle { ClinicId = w.Clinic, Name = "Glow Body", ParentId = face.BundleId },
            new Bundle { ClinicId = w.Clinic, Name = "Calm", IsActive = true, IsLock = true },
            new PatientBundle { ClinicId = w.Clinic, Patient = w.Sara, Bundle = face, ClinicBranch = w.Main },
            new PatientBundle { ClinicId = w.Clinic, Patient = w.Omar, Bundle = face, ClinicBranch = w.Main });
        db.SaveChanges();
        var h = new BundleCommonHelper(db, s.ExternalLogger, s.ErrorLogger, s.HttpContextAccessor);
        async Task<string> Names(BundleSearchModel m) => Ids(Rows(await h.Search(m, w.Clinic)), "Name");

        var all = await h.Search(new(), w.Clinic);
        // All three bundles of the clinic come back with Glow Face first, and its BookingBundle
        // equals the two patient bundles sold on it.
        Assert.Equal((3, 2), (all.Total, (int)Rows(all)[0]["BookingBundle"]));
        Assert.Equal("Glow Face,Glow Body", await Names(new() { BundleName = "Glow" }));
        // TopLevelOnly drops Glow Body, whose ParentId is set.
        Assert.Equal("Glow Face", await Names(new() { BundleName = "Glow", TopLevelOnly = true }));
        Assert.Equal("Glow Body", await Names(new() { IsActive = false }));
        Assert.Equal("Calm", await Names(new() { IsLock = true }));
        Assert.Equal("Glow Face", await Names(new() { ShowToPatient = true }));
        // Skipping one row of the unfiltered order leaves Glow Body, the second bundle saved.
        Assert.Equal("Glow Body", await Names(new() { Skip = 1, Take = 1 }));
    }

    /// <summary>
    /// Four sales: Sold (with payments, an offer, consuming rows and a transfer), Empty (a bundle
    /// with no items), Reversed (the refund covers the payment) and Partial (a quarter refunded).
    /// </summary>
    private static World Sell(DraleTecContext db)
    {
        var w = NewWorld(db);
        // Laser is 10 units at 40 and Peel 5 units at 20 per sale, with six months of validity.
        // The export list test derives the remaining money and the expiry from these.
        var glow = w.Glow = new Bundle { ClinicId = w.Clinic, Name = "Glow", PackageValidityByMonth = 6 };
        glow.BundleItem.Add(new BundleItem { Operation = w.Record.Operation, Count = 10, Price = 40 });
        glow.BundleItem.Add(new BundleItem { Operation = new Operation { ClinicId = w.Clinic, Name = "Peel" }, Count = 5, Price = 20 });
        var offer = new ClinicOffer { ClinicId = w.Clinic, Price = 100, Discount = 30 };
        var package = new PatientMoneyPackage { ClinicId = w.Clinic, Patient = w.Sara, ClinicBranch = w.Main };
        db.AddRange(glow, offer, package);
        // Saved before the sales, so the bundle item, offer and package ids exist to be copied
        // into the child rows.
        db.SaveChanges();
        var (laser, peel) = (glow.BundleItem.First().BundleItemId, glow.BundleItem.Last().BundleItemId);
        // Each sale is priced 100 per unit, so TotalPrice is count times 100. A paid amount
        // becomes one cash payment, and a refund becomes one return into the Safe locker.
        PatientBundle Sale(Bundle b, Patient p, ClinicBranch br, DateTime at, decimal count, PatientBundleStatusEnum st, decimal paid, decimal refund = 0)
        {
            var sale = new PatientBundle { ClinicId = w.Clinic, Bundle = b, Patient = p, ClinicBranch = br, PurchaseDate = at, Count = count, Price = 100, TotalPrice = count * 100, PatientBundleStatus = st, CreatedId = w.User.Id };
            if (paid > 0) sale.PatientBundlePayment.Add(new() { PaymentAmount = paid, PayCash = paid, PaymentMethod = PaymentMethodEnum.Cash });
            if (refund > 0) sale.ReturnedPatientBundle.Add(new() { RefundAmount = refund, Money = refund, ClinicLocker = w.Safe });
            return sale;
        }
        // Worked example for Sold: 5 units make 500, and 200 cash plus 150 by card make 350 paid,
        // with 50 more drawn from the money package. Its consumptions use 3 and then 2 Laser
        // units, the first under the offer, and its transfer moves 2 Peel units.
        var sold = w.Sold = Sale(glow, w.Sara, w.Main, D(3, 10, 15), 5, InProgress, 200);
        sold.PatientBundlePayment.Add(new() { PaymentAmount = 150, PayVisa = 150, PaymentMethod = PaymentMethodEnum.Visa });
        sold.PatientBundlePatientPackage.Add(new() { PatientMoneyPackageId = package.PatientMoneyPackageId, Paid = 50 });
        sold.PatientBundleConsuming.Add(new() { BundleItemId = laser, OperationRecord = w.Record, ClinicOfferId = offer.ClinicOfferId, BundleItemCount = 3, Consuming = 3, TotalPrice = 120 });
        sold.PatientBundleConsuming.Add(new() { BundleItemId = laser, OperationRecord = w.Record, BundleItemCount = 2, Consuming = 2, TotalPrice = 80 });
        sold.PatientBundleItemTransfer.Add(new() { BundleItemId = peel, OperationRecord = w.Record, TransferValue = 2, ExchangePrice = 30 });
        // Empty gets a bundle of its own with no items, on the North branch, as a Draft with
        // nothing paid.
        w.Empty = Sale(new Bundle { ClinicId = w.Clinic, Name = "Empty" }, w.Omar, w.North, D(4, 2), 1, Draft, 0);
        // Reversed is refunded its full 100 payment. Partial, at 2 units for 200, has 50 refunded.
        w.Reversed = Sale(glow, w.Sara, w.Main, D(3, 5), 1, Finished, 100, 100);
        w.Partial = Sale(glow, w.Omar, w.Main, D(3, 20), 2, InProgress, 200, 50);
        db.AddRange(sold, w.Empty, w.Reversed, w.Partial);
        db.SaveChanges();
        return w;
    }

    private PatientBundleCommonHelper BundleHelper(DraleTecContext db) => new(db, s.ExternalLogger, s.ErrorLogger, s.HttpContextAccessor);
    private static string Of(params PatientBundle[] p) => string.Join(",", p.Select(b => b.PatientBundleId));

    [Fact]
    public async Task PatientBundleSearch()
    {
        using var db = fixture.CreateContext();
        var x = Sell(db);
        var h = BundleHelper(db);
        async Task<string> Found(PatientBundleSearchModel m) => Ids(Rows(await h.Search(m, x.Clinic)), "PatientBundleId");

        var all = await h.Search(new(), x.Clinic, showUser: true);
        // Reversed, fully refunded, is left out. The other three come back with the latest
        // purchase first: Empty, then Partial, then Sold.
        Assert.Equal((3, Of(x.Empty, x.Partial, x.Sold)), (all.Total, Ids(Rows(all), "PatientBundleId")));
        var sold = Rows(all)[2];
        var consumed = sold["PatientBundleConsumingList"];
        // For the consumption under the offer the test expects 70 and 100, which are the offer's
        // price less its discount and the offer's price. The plain consumption keeps its stored
        // 80.
        Assert.Equal("[2.0,3.0][70.0,80.0][100.0,80.0]", J(consumed.Select(c => c["remainingCount"])) + J(consumed.Select(c => c["BundleItemPrice"])) + J(consumed.Select(c => c["TotalPrice"])));
        Assert.Equal("[\"Cash\",\"Visa\"]", J(sold["PatientBundlePaymentList"].Select(c => c["paymentMethod"])));
        // TotalPaid is 350, the cash and card payments only, without the 50 from the package.
        // OverdueReceivables is the 500 price less that 350.
        Assert.Equal((350m, 7m, 500m, 150m), ((decimal)sold["TotalPaid"], (decimal)sold["count"], (decimal)sold["TotalPrice"], (decimal)sold["OverdueReceivables"]));
        // The doctor name is reached through CreatedId, which Sell sets to the user whose Doctor
        // is Dr Mona.
        Assert.Equal(("In progress", "Dr Mona"), ((string)sold["patientBundleStatus"], (string)sold["created"]["doctorName"]));
        // Row 1 is Partial, whose refund went into the Safe locker.
        Assert.Equal("Safe", (string)Rows(all)[1]["ReturnedPatientBundleList"][0]["lockerName"]);

        // Partial is also in progress but belongs to Omar, so only Sold matches.
        Assert.Equal(Of(x.Sold), await Found(new() { PatientBundleStatusList = [InProgress], PatientId = x.Sara.PatientId }));
        Assert.Equal(Of(x.Empty), await Found(new() { ClinicBranchList = [x.North.ClinicBranchId] }));
        // Both date bounds are D(3, 10), which is 00:30, yet the 15:30 Sold sale matches, so the
        // range takes whole days. Partial and Reversed fall on other days.
        Assert.Equal(Of(x.Sold), await Found(new() { FromDate = D(3, 10), ToDate = D(3, 10), bundleId = x.Glow.BundleId }));
        // Reversed is hidden before paging: page 2 of two rows holds Sold, and the total counts three.
        var page = await h.Search(new() { UsePagination = true, Page = 2, TableLength = 2 }, x.Clinic);
        Assert.Equal((3, Of(x.Sold)), (page.Total, Ids(Rows(page), "PatientBundleId")));
    }

    [Fact]
    public async Task GetExportRows()
    {
        using var db = fixture.CreateContext();
        var x = Sell(db);
        var rows = await BundleHelper(db).GetExportRows(new(), x.Clinic);
        // Empty and Partial, which have no consumption or transfer rows, give one row each with a
        // blank operation name. Sold gives one row per consumption and one for its transfer, whose
        // record is the Laser one. Reversed does not appear.
        Assert.Equal("Empty ,Glow ,Glow Laser,Glow Laser,Glow Laser", string.Join(",", rows.Select(r => r.BundleName + " " + r.OperationName)));
        var t = rows[4];
        // The transfer row carries its 2 units at the 30 exchange price and the same 150
        // receivable the search reports.
        Assert.Equal((x.Sold.PatientBundleId, "قيد التنفيذ", 150m, 2m, 30m, 0m, 2m), (t.Code, t.Status, t.OverdueReceivables, t.Count, t.Price, t.TotalConsuming, t.TotalTransfer));
        // The first consumption row keeps its stored 120 and its 3 units, with nothing remaining.
        Assert.Equal((120m, 3m, 0m), (rows[2].Price, rows[2].TotalConsuming, rows[2].RemainingCount));
    }

    [Fact]
    public async Task GetExportList()
    {
        using var db = fixture.CreateContext();
        var x = Sell(db);
        var rows = await BundleHelper(db).GetExportList(new(), x.Clinic);
        // Each sold Glow bundle gets one row per bundle item, Laser then Peel, and the empty
        // bundle gets one blank row. The three pairs are Partial, Sold and Reversed in that order,
        // so this list, unlike the search, keeps the refunded sale.
        Assert.Equal("Empty ,Glow Laser,Glow Peel,Glow Laser,Glow Peel,Glow Laser,Glow Peel", string.Join(",", rows.Select(r => r.BundleName + " " + r.OperationName)));
        var l = rows[3];
        // For Sold, TotalPaid is 400 because it now counts the 50 from the package, leaving 100 of
        // the 500 overdue. The expiry falls six months after the 15:30 purchase.
        Assert.Equal((400m, 100m, D(9, 10, 15)), (l.TotalPaid, l.OverdueReceivables, l.ExpirationDate));
        // For Laser: 10 units, 3 plus 2 consumed, 5 left, worth 5 × 40 = 200.
        Assert.Equal((10m, 5m, 0m, 5m, 200m), (l.Count, l.TotalConsuming, l.TotalTransfer, l.RemainingCount, l.RemainingMoney));
        // For Peel: 2 of the 5 units transferred leaves 3, worth 3 × 20 = 60.
        Assert.Equal((2m, 3m, 60m), (rows[4].TotalTransfer, rows[4].RemainingCount, rows[4].RemainingMoney));
        // For Reversed, the 100 refund cancels the 100 payment, leaving 0 paid and the full 100
        // price overdue.
        Assert.Equal((0m, 100m), (rows[5].TotalPaid, rows[5].OverdueReceivables));
    }

    [Fact]
    public async Task MostUsedPackages()
    {
        using var db = fixture.CreateContext();
        var x = Sell(db);
        // With Skip 1 and Take 2 over four sales, the total counts every sale, Reversed included.
        // The page skips Empty and gives Partial, then Sold.
        var r = await BundleHelper(db).MostUsedPackages(new() { Skip = 1, Take = 2 }, true, x.Clinic);
        Assert.Equal((4, Of(x.Partial, x.Sold)), (r.Total, Ids(Rows(r), "PatientBundleId")));
        // Partial's bundle items show no remaining money.
        Assert.Equal("[0.0,0.0]", J(Rows(r)[0]["BundleDetails"].Select(d => d["RemainingMoney"])));
        // Sold's row carries the name of the user who created it.
        Assert.Equal("Mona", (string)Rows(r)[1]["User"]["CreatedName"]);
        // Sold leaves 5 Laser (200) and 3 Peel (60); the refunded Partial and Reversed add nothing.
        Assert.Equal(260m, (decimal)JObject.FromObject(r.SearchTotal)["UnusedMoney"]);
    }

    [Fact]
    public async Task PatientMoneyPackageSearch()
    {
        using var db = fixture.CreateContext();
        var w = NewWorld(db);
        // The clinic's general config starts the business day at 06:00, which decides the day each
        // package below falls on.
        db.Add(new ClinicConfig { ClinicId = w.Clinic, TypeId = ClinicConfigTypeEnum.General, Json = "{\"DayStartHour\":6}" });
        PatientMoneyPackage Package(int code, Patient p, DateTime at, string? notes = null) => new()
        { ClinicId = w.Clinic, Code = code, Patient = p, TransactionDate = at, Notes = notes, ClinicBranch = w.Main, CreatedId = w.User.Id, CreatedByType = UserTypeEnum.ClinicUser };
        // Gift, at 07:30, gets 30 from a procedure receipt and 20 from a sales bill receipt, and
        // it has a 10 return into the Safe locker.
        var gift = Package(1, w.Sara, D(5, 1, 7), "gift card");
        gift.OperationRecordReceipt.Add(new() { Paid = 30 });
        gift.SalesBillReceipt.Add(new() { Paid = 20 });
        gift.ReturnedPatientMoneyPackage.Add(new() { Money = 10, ClinicLocker = w.Safe, CreatedId = w.User.Id });
        // Package 2, at 05:30 the next morning, still belongs to the first business day. Package
        // 3, at 06:30, falls in the next one.
        db.AddRange(gift, Package(2, w.Sara, D(5, 2, 5)), Package(3, w.Omar, D(5, 2, 6)));
        // Saved before the patient bundle, so gift has the PatientMoneyPackageId that the bundle's
        // package row points to.
        db.SaveChanges();
        db.Add(new PatientBundle { ClinicId = w.Clinic, Patient = w.Sara, ClinicBranch = w.Main, Bundle = new() { ClinicId = w.Clinic, Name = "B" },
            PatientBundlePatientPackage = [new() { PatientMoneyPackageId = gift.PatientMoneyPackageId, Paid = 50 }] });
        db.SaveChanges();
        var h = new PatientMoneyPackageCommonHelper(db, s.ExternalLogger, s.ErrorLogger, s.HttpContextAccessor);
        async Task<string> Codes(PatientMoneyPackageSearchModel m) => Ids(Rows(await h.Search(m, w.Clinic)), "Code");

        // The business day of 1 May runs from 06:00 to 05:59 on 2 May.
        var day = await h.Search(new() { FromDate = D(5, 1), ToDate = D(5, 1) }, w.Clinic, showUser: true);
        var row = Rows(day)[1];
        // Two packages fall in the day, code 2 first, so row 1 is gift. Its TotalPaid of 100 is 30
        // + 20 from receipts plus 50 paid into the bundle; the 10 return is not taken off.
        Assert.Equal((2, 1, 100m, "Sara Ali", "Mona"), (day.Total, (int)row["Code"], (decimal)row["TotalPaid"], (string)row["PatientName"], (string)row["User"]["CreatedBy"]));
        var returned = row["ReturnedPatientMoneyPackage"][0];
        Assert.Equal((10m, "Safe", "Mona"), ((decimal)returned["Money"], (string)returned["ClinicLocker"], (string)returned["User"]["CreatedBy"]));
        Assert.Equal("1", await Codes(new() { FromDate = D(5, 1), ToDate = D(5, 1), Skip = 1, Take = 1 }));
        // Notes match on part of the text: "gift" finds "gift card".
        Assert.Equal("1", await Codes(new() { Notes = "gift" }));
        Assert.Equal("3", await Codes(new() { Code = 3 }));
        // Sara's two packages come back newest first.
        Assert.Equal("2,1", await Codes(new() { PatientId = w.Sara.PatientId }));
    }

    [Fact]
    public async Task PatientMoneyTransactionSearch()
    {
        using var db = fixture.CreateContext();
        var w = NewWorld(db);
        // Every payment is 300 in cash from Sara; only the branch and the date differ.
        PatientMoneyTransaction Payment(ClinicBranch b, DateTime at) => new() { ClinicId = w.Clinic, Patient = w.Sara, ClinicBranch = b, TransactionDate = at, PayCash = 300 };
        var first = Payment(w.Main, D(6, 1));
        // Only the first is a procedure receipt: the others paid nothing or belong to a bundle.
        first.OperationRecordReceipt.Add(new() { OperationRecord = w.Record, Paid = 100 });
        first.OperationRecordReceipt.Add(new() { OperationRecord = w.Record, Paid = 0 });
        first.OperationRecordReceipt.Add(new() { OperationRecord = w.Record, Paid = 60, PatientBundleId = 1 });
        var second = Payment(w.North, D(6, 2));
        db.AddRange(first, second);
        db.SaveChanges();
        ReturnedOperationRecordReceipt Returned(PatientMoneyTransaction t, decimal money) => new()
        { ClinicId = w.Clinic, PatientMoneyTransactionId = t.PatientMoneyTransactionId, OperationRecord = w.Record, Money = money };
        db.AddRange(Returned(first, 5), Returned(second, 40), Returned(second, 10));
        db.SaveChanges();
        var h = new PatientMoneyTransactionCommonHelper(db, s.ExternalLogger, s.ErrorLogger, s.HttpContextAccessor);

        var r = await h.Search(new(), w.Clinic);
        var rows = Rows(r);
        // Rows come back newest first, so row 0 is the second transaction and row 1 the first.
        var (late, early) = (rows[0]["ReturnedReceipts"], rows[1]["ReturnedReceipts"]);
        Assert.Equal((2, "[40.0,10.0]", "[5.0]"), (r.Total, J(late.Select(m => m["Money"])), J(early.Select(m => m["Money"]))));
        var (north, main) = (w.North.ClinicBranchId, w.Main.ClinicBranchId);
        // Each return is reported under its transaction's branch: North for the two on the second
        // transaction and Main for the one on the first.
        Assert.Equal($"[{north},{north}][{main}]", J(late.Select(m => m["ClinicBranchId"])) + J(early.Select(m => m["ClinicBranchId"])));
        // Of the first payment's three receipts, only the 100 one is listed, together with its
        // operation name.
        Assert.Equal("[100.0]Laser", J(rows[1]["ProcedureReceipts"].Select(m => m["Paid"])) + rows[1]["ProcedureReceipts"][0]["OperationName"]);
    }
}
