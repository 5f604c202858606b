/*
 * Defines the stock catalogue: drugs per clinic with an optional maker, the units each drug comes
 * in, the shared unit names and the clinic's named stocks.
 */
namespace DraleTecModel.StockTransactionSection;

public class Drug
{
    public int DrugId { get; set; }
    public int ClinicId { get; set; }
    public string Name { get; set; } = null!;
    public int? DrugCompanyId { get; set; }
    public DrugCompany? DrugCompany { get; set; }
}

public class DrugCompany
{
    public int DrugCompanyId { get; set; }
    public string Name { get; set; } = null!;
}

/// <summary>A unit a drug is stocked in, with its cost in store.</summary>
public class DrugUnit
{
    public int DrugUnitId { get; set; }
    public int DrugId { get; set; }
    public int UnitId { get; set; }
    public Unit Unit { get; set; } = null!;
    /// <summary>
    /// Cost is nullable, so a unit of a drug may have no cost stored.
    /// </summary>
    public decimal? Cost { get; set; }
}

public class Unit
{
    public int UnitId { get; set; }
    public string Name { get; set; } = null!;
}

public class ClinicStock
{
    public int ClinicStockId { get; set; }
    public int ClinicId { get; set; }
    public string Name { get; set; } = null!;
}
