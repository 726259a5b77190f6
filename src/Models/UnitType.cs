using System;

namespace OBRENEX.Models
{
    /// <summary>
    /// Dynamische Unit Type Kategorien
    /// </summary>
    public class UnitType
    {
        public int Id { get; set; }
        public int? user_id { get; set; }
        public string? user_uuid { get; set; }
        public string? Name { get; set; } // e.g., "Box", "Sheet", "Carton"
        public string? ShortCode { get; set; } // e.g., "BOX", "SHEET", "CTN"
        public string? Category { get; set; } // e.g., "Medicine", "Electronics"
        public string? BaseUnit { get; set; } // e.g., "Tablet", "Ml", "Piece"
        /// <summary>
        /// Number of base units per this unit, e.g. 10 means one Box holds 10 Sheets.
        /// </summary>
        public int ConversionFactor { get; set; } // e.g., 1 Box = 10 Sheets
        public string? Status { get; set; } // Active, Inactive
        /// <summary>
        /// Kept alongside the Status text; both need to be set consistently.
        /// </summary>
        public bool IsActive { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
