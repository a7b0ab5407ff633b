using System;

namespace SyreLia.Models
{
    public class BillResetCode
    {
        public long Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public long OwnerId { get; set; }
        public long UnitId { get; set; }
        public string UnitName { get; set; } = string.Empty; // optional display
        /// <summary>
        /// If the payload omits these fields, they keep the client's current UTC time.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow; // UTC stored
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow; // UTC stored

        // Optional: helper to show local time in UI
        public DateTime CreatedAtLocal => DateTime.SpecifyKind(CreatedAt, DateTimeKind.Utc).ToLocalTime();
        /// <summary>
        /// SpecifyKind relabels the value without shifting the clock time.
        /// </summary>
        public DateTime UpdatedAtLocal => DateTime.SpecifyKind(UpdatedAt, DateTimeKind.Utc).ToLocalTime();
    }
}
