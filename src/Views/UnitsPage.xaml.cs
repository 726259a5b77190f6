/*
 * Holds one row of a unit types list: a display serial number with the unit's id, name and status
 * text.
 */
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public class UnitTypeListItem
    {
        public int SerialNumber { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
    }
}
