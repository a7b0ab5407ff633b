/*
 * Row model for the bill list. Both export flags raise change notifications for CanExport, so a
 * bound UI re-reads it whenever either flag changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Text.Json.Serialization;

namespace SyreLia.Models
{
    public partial class BillListItemDto : ObservableObject
    {
        public long Id { get; set; }

        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Treats the stored time as UTC whatever its Kind, then converts it to the machine's local
        /// zone.
        /// </summary>
        public DateTime CreatedAtLocal => DateTime.SpecifyKind(CreatedAt, DateTimeKind.Utc).ToLocalTime();
        public double Total { get; set; }
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanExport))] private bool exportedToSpreadSheet;
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanExport))] private bool _isExporting;


        public string ClientName { get; set; } = string.Empty;
        public string UnitName { get; set; } = string.Empty;
        public string EmployeeName { get; set; } = string.Empty;
        /// <summary>
        /// True only while the bill is neither exported nor being exported.
        /// </summary>
        public bool CanExport => !ExportedToSpreadSheet && !IsExporting;

        public decimal? CashAmount { get; set; }
        public decimal? CardAmount { get; set; }
    }
}
