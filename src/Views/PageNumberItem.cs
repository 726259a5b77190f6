namespace OBRENEX.Views
{
    /// <summary>
    /// A page button of the product cards on SalesReturnsPage; Number is 1-based.
    /// </summary>
    public class PageNumberItem
    {
        public int Number { get; set; }
        public bool IsActive { get; set; }
    }
}
