/*
 * Defines the spreadsheet header names and the permitted values for the unit and VAT columns, each
 * allowed list paired with the header it belongs to.
 */
namespace SyreLia.Constants;

public class SpreadSheetColumns
{
    public static readonly string Code = "Kodi";
    public static readonly string Name = "Emri";
    public static readonly string SalesPrice = "Cmimi Shitjes";
    public static readonly string Description = "Pershkrimi";
    public static readonly string BuyingPrice = "Cmimi Blerjes";
    public static readonly string Barcode = "Barkodi";
    public static readonly string Currency = "Monedha";
    public static readonly string VAT = "TVSH";
    public static readonly string Quantity = "Sasia";
    public static readonly string QuantityUnit = "Njesia";
    /// <summary>
    /// Combined header text, "Kodi ose Barkodi", built from the two names above.
    /// </summary>
    public static readonly string CodeOrBarcode = $"{Code} ose {Barcode}";

    /// <summary>
    /// Positions matter: QuantityRules reads indices 2 to 4 as the units that accept decimals.
    /// </summary>
    public static readonly AllowedValues AllowedQuantityUnitValues = new()
    {
        ColumnName = QuantityUnit,
        Values = ["Kuti", "Pak", "Kg", "Lit", "M", "Cope", "Shpenzim"]
    };

    public static readonly AllowedValues AllowedVatValues = new()
    {
        ColumnName = VAT,
        Values = ["18%", "8%", "0%", "Perjashtuar", "Biznes pa numer TVSH-je"]
    };

    /// <summary>
    /// Pairs a column header with its permitted cell values.
    /// </summary>
    public class AllowedValues
    {
        public string ColumnName { get; set; } = string.Empty;
        public string[] Values { get; set; } = [];
    }
}
