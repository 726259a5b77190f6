/*
 * Floating panel of buttons that forward sales actions to the SalesPage shown in the main window's
 * content frame. Each handler looks up the page anew, so it acts on whatever page is current. When
 * the main window is not a MainWindow or is showing another page, every button except Close does
 * nothing.
 */
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Views;

namespace OBRENEX.Views
{
    public partial class ShortcutsWindow : Window
    {
        public ShortcutsWindow()
        {
            InitializeComponent();
        }

        // ── Navigation ────────────────────────────────────────────────────────

        private SalesPage GetSalesPage()
        {
            // Returns null if the main window is not a MainWindow, its frame is null, or the frame
            // shows some other page; any exception thrown during the lookup also gives null.
            try
            {
                if (Application.Current.MainWindow is MainWindow mw)
                    return mw.ContentFrame?.Content as SalesPage;
            }
            catch { }
            return null;
        }

        // ── Shortcut button handlers ──────────────────────────────────────────

        private void Btn_FocusSearch_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional call makes the button a no-op when no SalesPage is showing.
            GetSalesPage()?.FocusProductSearch();
        }

        private void Btn_NewOrder_Click(object sender, RoutedEventArgs e)
        {
            GetSalesPage()?.DoNewOrder();
        }

        private void Btn_Hold_Click(object sender, RoutedEventArgs e)
        {
            // The Hold button saves the current sale as a draft on the page.
            GetSalesPage()?.DoSaveDraft();
        }

        private void Btn_Save_Click(object sender, RoutedEventArgs e)
        {
            GetSalesPage()?.DoSaveSale();
        }

        private void Btn_Print_Click(object sender, RoutedEventArgs e)
        {
            GetSalesPage()?.DoPrint();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
