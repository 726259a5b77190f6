/*
 * Page whose button opens a new SalesPage in the hosting frame, doing nothing when the page has no
 * navigation host.
 */
using System.Windows;

namespace OBRENEX.Views
{
    public partial class ShortcutsPage
    {
        public ShortcutsPage()
        {
            InitializeComponent();
        }

        private void OpenSales_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new SalesPage());
        }
    }
}
