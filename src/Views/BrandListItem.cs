/*
 * Display row for a brand, pairing a serial number with its Id.
 */
namespace OBRENEX.Views;
public class BrandListItem
{
    public int SerialNumber { get; set; }
    public int Id { get; set; }
    public string Name { get; set; }
    public string Status { get; set; }
}
