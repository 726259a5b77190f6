/*
 * Shows one purchase in a window and prints it as a plain-text invoice. The constructor stores the
 * given purchase and calls LoadPurchaseDetails at once. That method refetches the purchase by Id
 * from PurchaseService, keeps the passed object if nothing comes back, and fills the text fields
 * and the item grid. Print_Click asks for a printer, lays out GeneratePurchaseText in a monospaced
 * TextBlock and sends it as a visual. Both paths read the purchase field as the load left it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using OBRENEX.Database;
using OBRENEX.Models;
using System.Windows.Documents;

namespace OBRENEX.Views
{
    public partial class PurchaseDetailsWindow : Window
    {
        /// <summary>
        /// Starts as the caller's object and is replaced by the refetched copy when the service
        /// returns one; printing reads whichever is held.
        /// </summary>
        private Purchase purchase;
        private readonly PurchaseService purchaseService = new PurchaseService();

        public PurchaseDetailsWindow(Purchase purchaseData)
        {
            InitializeComponent();
            purchase = purchaseData;
            LoadPurchaseDetails();
        }

        private void LoadPurchaseDetails()
        {
            try
            {
                // With no purchase there is nothing to look up, so every field keeps its XAML
                // default.
                if (purchase == null)
                    return;

                // Refetched so the window shows the stored record with its items; a null result
                // leaves the passed object in place.
                Purchase fullPurchase = purchaseService.GetPurchaseById(purchase.Id);
                if (fullPurchase != null)
                    purchase = fullPurchase;

                PurchaseIdText.Text = $"#{purchase.Id}";
                PurchaseDateText.Text = purchase.PurchaseDate.ToString("dd/MM/yyyy HH:mm");
                SupplierNameText.Text = purchase.Supplier;
                SupplierPhoneText.Text = purchase.SupplierPhone;
                DueDateText.Text = purchase.DueDate.ToString("dd/MM/yyyy");
                NotesText.Text = string.IsNullOrWhiteSpace(purchase.Notes) ? "-" : purchase.Notes;

                // Payment Status
                StatusText.Text = purchase.PaymentStatus;

                // A null item list becomes an empty one, so the grid is blank and the count reads
                // 0 instead of throwing.
                var items = new ObservableCollection<PurchaseItem>(
                    purchase.PurchaseItems ?? new System.Collections.Generic.List<PurchaseItem>()
                );

                ItemsGrid.ItemsSource = items;
                ItemCountText.Text = items.Count.ToString();
                // F2 keeps two decimals: 1234.5 shows as "Rs. 1234.50".
                TotalAmountText.Text = $"Rs. {purchase.TotalAmount:F2}";
            }
            catch (Exception ex)
            {
                // A failure in the lookup or binding is reported in a box, and fields set before
                // it keep their values.
                MessageBox.Show(
                    "Error: " + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private string GetPaymentStatusText(string status)
        {
            return status switch
            {
                "Paid" => "Paid",
                "Pending" => "Pending",
                "PartiallyPaid" => "Partially Paid",
                _ => status
            };
        }

        private System.Windows.Media.Brush GetPaymentStatusColor(string status)
        {
            return status switch
            {
                "Paid" => System.Windows.Media.Brushes.Green,
                "Pending" => System.Windows.Media.Brushes.Orange,
                "PartiallyPaid" => System.Windows.Media.Brushes.Purple,
                _ => System.Windows.Media.Brushes.Gray
            };
        }

        private void Print_Click(
            object? sender,
            RoutedEventArgs e)
        {
            try
            {
                // The text is built before the dialog opens, so a failure there is caught below
                // without showing the dialog.
                string printText = GeneratePurchaseText();

                var dialog = new PrintDialog();

                // ShowDialog returns true only when the user confirms; cancelling prints nothing.
                if (dialog.ShowDialog() == true)
                {
                    // Courier New is monospaced, so the padded columns from GeneratePurchaseText
                    // line up; 750 device-independent units is the wrap width.
                    var textBlock = new TextBlock
                    {
                        Text = printText,
                        FontFamily =
                            new System.Windows.Media.FontFamily(
                                "Courier New"),
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        Width = 750
                    };
                    // Laid out first: PrintVisual draws nothing of an element in no window.
                    textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    textBlock.Arrange(new Rect(textBlock.DesiredSize));

                    dialog.PrintVisual(
                        textBlock,
                        $"Purchase Invoice #{purchase.Id}");

                    MessageBox.Show(
                        "Purchase invoice printed successfully");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Print error: " + ex.Message,
                    "Error");
            }
        }

        private string GeneratePurchaseText()
        {
            string itemsText = "";

            // Items table
            foreach (var item in purchase.PurchaseItems)
            {
                // Alignment specifiers pad each row: the name is left-aligned in 30 characters,
                // the quantity right-aligned in 6, and the prices in 8 and 10 with two decimals.
                // Quantity 2 at 12.5 with a total of 25 gives "     2 x    12.50 =      25.00"
                // after the name. A name longer than 30 characters is not cut and pushes the rest
                // of the row right.
                itemsText +=
                    $"{item.ProductName,-30} " +
                    $"{item.Quantity,6} x " +
                    $"{item.UnitPrice,8:F2} = " +
                    $"{item.TotalPrice,10:F2}\n";
            }

            // The verbatim interpolated string keeps its line breaks and spacing as written and
            // starts with an empty line; unlike the window, only a null Notes prints as "-".
            return
                $@"
============================================================
           MEDICAL STORE - PURCHASE INVOICE
============================================================

Purchase ID     : {purchase.Id}
Date            : {purchase.PurchaseDate:dd/MM/yyyy HH:mm}
Supplier        : {purchase.Supplier}
Supplier Phone  : {purchase.SupplierPhone}
Due Date        : {purchase.DueDate:dd/MM/yyyy}
Payment Status  : {purchase.PaymentStatus}

------------------------------------------------------------
ITEMS:
------------------------------------------------------------
Product Name                    Qty     Unit Price    Total
------------------------------------------------------------
{itemsText}
------------------------------------------------------------

TOTAL AMOUNT    : Rs. {purchase.TotalAmount:F2}

Notes: {purchase.Notes ?? "-"}

============================================================
                    Thank you for your business!
============================================================
";
        }

        private void Close_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
