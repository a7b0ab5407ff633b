/*
 * Builds a payment slip PDF with QuestPDF from the PaySlipPdfData and optional logo given to the
 * constructor. Compose sets up an A4 page and hands the header to Header and the page content to
 * Body. Body stacks labelled lines drawn by Field, the products table from ItemsTable, a box of
 * amounts formatted by Money, and a row with the purchase date and delivery time.
 */
using System.Globalization;
using SyreLia.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SyreLia.Services;

/// <summary>A4, 40pt margins. Logo+name / UNIT NAME / PHONE header, short
/// labelled fields, a products table of at least 6 rows, a centered
/// total/deposit/remaining box and a two-column purchase-date/delivery-time row.</summary>
public sealed class PaySlipPdfDocument : IDocument
{
    /// <summary>
    /// The table is padded to at least this many rows: 2 products give 2 filled rows plus 4 blank
    /// ruled ones, while 9 products give 9 rows.
    /// </summary>
    private const int MinRows = 6;
    /// <summary>
    /// The header cell and every body row use this width, so the vertical price borders line up
    /// down the table.
    /// </summary>
    private const float PriceWidth = 80;
    private readonly PaySlipPdfData _data;
    private readonly byte[]? _logo;
    private string CompanyName { get; set; } = string.Empty;
    private string CompanyPhone { get; set; } = string.Empty;

    public PaySlipPdfDocument(PaySlipPdfData data, byte[]? logo = null)
    {
        _data = data;
        _logo = logo;
        CompanyName = data.BusinessName;
    }

    public DocumentMetadata GetMetadata() => new() { Title = $"Fletëpagesa {_data.Slip.Id}" };

    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(40);
            page.DefaultTextStyle(t => t.FontSize(12));

            page.Header().Element(Header);
            page.Content().Element(Body);
        });
    }

    private void Header(IContainer c)
    {
        c.BorderBottom(1).PaddingBottom(6).Row(row =>
        {
            row.RelativeItem().AlignLeft().Element(e =>
            {
                // The pattern rejects both a null and an empty array, and either one falls back to
                // the company name in large bold text.
                if (_logo is { Length: > 0 }) e.Height(40).Image(_logo).FitHeight();
                else e.Text(CompanyName).FontSize(24).Bold();
            });
            row.RelativeItem().AlignCenter().AlignMiddle().Text(_data.Slip.UnitName ?? "").FontSize(14);
            row.RelativeItem().AlignRight().AlignMiddle().Text(CompanyPhone).FontSize(10);
        });
    }

    private void Body(IContainer c)
    {
        var s = _data.Slip;
        // Both dates drop their time before subtracting, so an order at 18:00 on the 1st due at
        // 09:00 on the 4th gives 3 days. A finish date earlier than the order date is clamped to
        // 0.
        var days = Math.Max(0, (s.ExpectedFinishDate.Date - s.OrderDate.Date).Days);
        c.PaddingTop(20).Column(col =>
        {
            col.Spacing(16);
            col.Item().Element(e => Field(e, "Emri Mbiemri:", s.ClientName));
            col.Item().Element(e => Field(e, "Qyteti:", _data.City));
            col.Item().Element(e => Field(e, "Adresa:", _data.Address));
            col.Item().Element(e => Field(e, "Telefoni:", _data.Phone));

            col.Item().PaddingTop(4).Element(ItemsTable);

            col.Item().Element(e => Field(e, "Pershkrimi:", _data.Description));

            col.Item().PaddingTop(10).AlignCenter().Width(280).Column(t =>
            {
                t.Spacing(12);
                t.Item().Element(e => Field(e, "TOTALI:", Money(s.Total), bold: true));
                // With Total 100 and a deposit of 30, the remaining amount is 70; a deposit of 120
                // would give -20, which is clamped to 0.
                var remaining = Math.Max(0, s.Total - _data.Deposit);
                // Total must be above zero, so a slip with a zero total and no deposit never
                // counts as paid.
                var fullyPaid = s.Total > 0 && _data.Deposit >= s.Total;
                // The deposit line shows "E paguar" when fully paid, otherwise the amount, and
                // stays blank when there is no deposit.
                t.Item().Element(e => Field(e, "Paradhenie:",
                    fullyPaid ? "E paguar" : _data.Deposit > 0 ? Money(_data.Deposit) : null));
                t.Item().Element(e => Field(e, "Mbetje:",
                    remaining > 0 ? Money(remaining) : null));
            });

            col.Item().PaddingTop(10).Row(r =>
            {
                r.RelativeItem(3).Element(e =>
                    Field(e, "Data e blerjes:", s.OrderDate.ToString("dd/MM/yyyy")));
                r.ConstantItem(16);
                r.RelativeItem(3).Element(e =>
                    Field(e, "Koha e dërgesës:", days > 0 ? $"{days} ditë" : null));
            });

            // The empty value leaves a ruled line for a handwritten signature.
            col.Item().PaddingTop(10).Element(e => Field(e, "Nënshkrimi:", ""));
        });
    }

    private void ItemsTable(IContainer c)
    {
        c.Column(t =>
        {
            t.Item().Row(r =>
            {
                r.RelativeItem().AlignCenter().Text("Emertimi").FontSize(10);
                r.ConstantItem(PriceWidth).BorderLeft(0.7f).AlignCenter().Text("Cmimi").FontSize(10);
            });

            var rows = Math.Max(MinRows, _data.Products.Count);
            for (var i = 0; i < rows; i++)
            {
                // Indexes past the end of the product list give null, which renders as empty cells
                // in the padding rows.
                var p = i < _data.Products.Count ? _data.Products[i] : null;
                // ShowEntire keeps a single row from being split across a page break.
                t.Item().ShowEntire().PaddingTop(10).BorderBottom(0.7f).Row(r =>
                {
                    r.RelativeItem().Text(p?.Name ?? "");
                    r.ConstantItem(PriceWidth).BorderLeft(0.7f).AlignRight()
                        .PaddingRight(4).Text(p == null ? "" : p.Price.ToString("0.00", CultureInfo.InvariantCulture));
                });
            }
        });
    }

    /// <summary>A form line: a bold, underlined label followed by its value,
    /// with a light rule beneath.</summary>
    private static void Field(IContainer c, string label, string? value, bool bold = false)
    {
        c.BorderBottom(0.7f).Row(row =>
        {
            row.AutoItem().Text(label).Bold().Underline();
            // A null value becomes an empty string, so the label and the rule under it are still
            // drawn.
            var txt = row.RelativeItem().PaddingLeft(6).Text(value ?? "");
            if (bold) txt.Bold(); else txt.SemiBold();
        });
    }

    /// <summary>
    /// The invariant culture gives a dot as the decimal mark and no thousands separator, so 1234.5
    /// becomes "1234.50 €".
    /// </summary>
    private static string Money(decimal v) =>
        v.ToString("0.00", CultureInfo.InvariantCulture) + " €";
}
