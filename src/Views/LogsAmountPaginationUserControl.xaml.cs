using System.Windows;
using System.Windows.Controls;

namespace OBRENEX.Views
{
    /// <summary>
    /// Represents an item in the pagination control (either a page number or ellipsis)
    /// </summary>
    public class PaginationItem
    {
        /// <summary>
        /// Holds either a page number or an ellipsis; PageNumber is nullable so an ellipsis item
        /// can carry no page.
        /// </summary>
        public string DisplayText { get; set; }
        public int? PageNumber { get; set; }
        public bool IsEllipsis { get; set; }
        public bool IsActive { get; set; }
    }
}
