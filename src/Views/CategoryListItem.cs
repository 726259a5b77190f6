/*
 * Row model for a category grid: display number, Id, name, status.
 */
namespace OBRENEX.Views
{
    public class CategoryListItem
    {
        public int SerialNumber { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
    }
}
