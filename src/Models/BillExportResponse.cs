/*
 * Shapes a bill for export: the bill id, creation time and discount percent, plus a line list that
 * defaults to empty rather than null. Each line carries its own discount percent.
 */
using System;
using System.Collections.Generic;

namespace SyreLia.Models
{
    public sealed class BillExportResponse
    {
        public long BillId { get; set; }

        public DateTime CreatedAt { get; set; }

        public decimal DiscountPercent { get; set; }

        public List<BillExportLineDto> Lines { get; set; } = new();
    }



    public sealed class BillExportLineDto
    {
        public string Barcode { get; set; } = string.Empty;
        public double Quantity { get; set; }
        public double Price { get; set; }
        public double Vat { get; set; }

        public decimal DiscountPercent { get; set; }
    }
}
