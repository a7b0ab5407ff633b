/*
 * Builds .xls workbooks from bill lines, cart lines or a movement record. Each export loads a
 * template from the Assets folder beside the program, clears the data rows below the header,
 * writes one row per line, and saves the result under the user's Documents folder. Bill exports
 * take the next free number from NextBillPath, while movement files are named from the two cities
 * and a counter. The bill and movement exports return the saved path; the cart export returns
 * nothing and also fills a hidden second sheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using SyreLia.Models;

namespace SyreLia.Services;

public static class SpreadSheetExporter
{
    /// <summary>
    /// These are file names looked up under the Assets folder in the program's base directory.
    /// </summary>
    private const string BillTemplate = "import fature shitje.xls";
    private const string MovementTemplate = "isoft-movement-template.xls";

    /// <summary>
    /// An empty list throws before any file work. Line i goes to sheet row i+1, leaving the
    /// template's header in row 0; the columns are barcode, quantity, discount, price and VAT.
    /// </summary>
    public static async Task<string> ExportBillAsync(IReadOnlyList<BillExportLine> lines)
    {
        if (lines.Count == 0) throw new InvalidOperationException("Fatura nuk ka produkte.");
        var templatePath = Path.Combine(AppContext.BaseDirectory, "Assets", BillTemplate);
        if (!File.Exists(templatePath))
            throw new FileNotFoundException("Template-i nuk u gjet: " + templatePath);

        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
            "SyreLia");
        Directory.CreateDirectory(dir);
        var next = NextBillPath(dir);
        await using var templateStream = File.OpenRead(templatePath);
        var book = new HSSFWorkbook(templateStream);
        var sheet = book.GetSheetAt(0);
        // Clearing from row 1 keeps the template's header row.
        ClearRows(sheet, 1);

        for (var i = 0; i < lines.Count; i++)
        {
            var row = sheet.CreateRow(i + 1);
            row.CreateCell(0).SetCellValue(lines[i].Barcode);
            row.CreateCell(1).SetCellValue(lines[i].Quantity);
            // The decimal discount is cast because cell values are set as doubles.
            row.CreateCell(2).SetCellValue((double)lines[i].DiscountPercent);
            row.CreateCell(3).SetCellValue(lines[i].Price);
            row.CreateCell(4).SetCellValue(lines[i].Vat);
        }

        await using var output = File.Create(next);
        book.Write(output, false);
        book.Close();
        return next;
    }

    /// <summary>
    /// Unlike ExportBillAsync, an empty cart is not rejected and yields a header-only sheet. The
    /// sheets are found by name and created if missing. The cart is enumerated twice, so the two
    /// sheets line up only when the sequence yields the same lines each time.
    /// </summary>
    public static async Task ExportBillFromCartAsync(IEnumerable<POSCartLine> cart)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
            "SyreLia");
        Directory.CreateDirectory(dir);

        var next = NextBillPath(dir);

        var templatePath = Path.Combine(AppContext.BaseDirectory, "Assets", BillTemplate);
        if (!File.Exists(templatePath))
            throw new FileNotFoundException("Excel template was not found.", templatePath);

        await using var templateStream = File.OpenRead(templatePath);
        using var workbook = new HSSFWorkbook(templateStream);

        var sheet = workbook.GetSheet("Sheet1") ?? workbook.CreateSheet("Sheet1");
        // This sheet takes one code and name pair per cart line from row 0, with no header, and is
        // hidden before saving.
        var namesByCode = workbook.GetSheet("Sheet2") ?? workbook.CreateSheet("Sheet2");

        ClearRows(sheet, 1);

        var r = 1;
        foreach (var line in cart)
        {
            var row = sheet.CreateRow(r++);
            row.CreateCell(0).SetCellValue(line.BarCode);
            row.CreateCell(1).SetCellValue(line.Quantity);
            row.CreateCell(2).SetCellValue((double)line.DiscountPercent);
            row.CreateCell(3).SetCellValue(line.Price);
            row.CreateCell(4).SetCellValue(line.Vat);
        }

        ClearRows(namesByCode, 0);

        var codeRow = 0;
        foreach (var line in cart)
        {
            var row = namesByCode.CreateRow(codeRow++);

            row.CreateCell(0).SetCellValue(line.Code);
            row.CreateCell(1).SetCellValue(line.Name);
        }
        
        workbook.SetSheetHidden(workbook.GetSheetIndex(namesByCode), true);
        
        await using var output = File.Create(next);
        workbook.Write(output, false);
    }
    
    /// <summary>
    /// Scans the matching files and parses the text after the prefix as an integer, skipping names
    /// that don't parse, then returns the highest number plus one. Example: Fatura-2.xls and
    /// Fatura-7.xls give Fatura-8.xls, and an empty folder gives Fatura-1.xls.
    /// </summary>
    private static string NextBillPath(string dir)
    {
        const string prefix = "Fatura-";
        var max = 0;
        foreach (var f in Directory.EnumerateFiles(dir, prefix + "*.xls"))
        {
            var name = Path.GetFileNameWithoutExtension(f);
            if (int.TryParse(name[prefix.Length..], out var n) && n > max)
                max = n;
        }
        return Path.Combine(dir, $"{prefix}{max + 1}.xls");
    }

    /// <summary>
    /// Walks from the last row down to firstRow, so removals do not shift rows still to be visited;
    /// undefined rows come back null and are skipped.
    /// </summary>
    private static void ClearRows(ISheet sheet, int firstRow)
    {
        for (var r = sheet.LastRowNum; r >= firstRow; r--)
        {
            var row = sheet.GetRow(r);
            if (row != null) sheet.RemoveRow(row);
        }
    }
    
    /// <summary>
    /// An empty line list throws before the template is checked. Rows hold barcode, name, quantity
    /// and purchase price from row 1, and the file is saved in a subfolder of the Documents SyreLia
    /// folder.
    /// </summary>
    public static async Task<string> ExportMovementAsync(MovementExportResponse movement)
    {
        if (movement.Lines.Count == 0) throw new InvalidOperationException("Levizja nuk ka produkte");

        var templatePath = Path.Combine(AppContext.BaseDirectory, "Assets", MovementTemplate);

        if (!File.Exists(templatePath))
            throw new FileNotFoundException("Template-i nuk u gjet: isoft-movement-template.xls");
        
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
            "SyreLia/Levizjet");
        Directory.CreateDirectory(dir);

        // Number is the count of matching files plus one, raised past a name already taken, so that
        // an earlier export is never overwritten. Example: files -1 and -3 exist, giving -4.
        var i = Directory.GetFiles(dir, $"{movement.FromCity}-{movement.ToCity}-*.xls").Length + 1;
        while (File.Exists(Path.Combine(dir, $"{movement.FromCity}-{movement.ToCity}-{i}.xls"))) i++;
        var fileName = $"{movement.FromCity}-{movement.ToCity}-{i}.xls";
        var filePath = Path.Combine(dir, fileName);

        await using var templateStream = File.OpenRead(templatePath);
        var book = new HSSFWorkbook(templateStream);
        var sheet = book.GetSheetAt(0);
        ClearRows(sheet, 1);

        for (var m = 0; m < movement.Lines.Count; m++)
        {
            var row = sheet.CreateRow(m + 1);
            row.CreateCell(0).SetCellValue(movement.Lines[m].Barcode);
            row.CreateCell(1).SetCellValue(movement.Lines[m].Name);
            row.CreateCell(2).SetCellValue(movement.Lines[m].Quantity);
            // The purchase price is written as its string form, so the cell holds text rather than
            // a number.
            row.CreateCell(3).SetCellValue(movement.Lines[m].PurchasePrice.ToString());
        }

        await using var output = File.Create(filePath);
        book.Write(output, false);
        book.Close();
        return filePath;
    }
}

/// <summary>
/// One line of ExportBillAsync input, written as one sheet row.
/// </summary>
public sealed class BillExportLine
{
    public string Barcode { get; init; } = string.Empty;
    public double Quantity { get; init; }
    public decimal DiscountPercent { get; set; }
    public double Price { get; init; }
    public double Vat { get; init; }
}
