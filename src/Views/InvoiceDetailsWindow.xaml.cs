/*
 * Shows one invoice in a window and lets the user print it. The constructor binds the items grid
 * to an observable collection, then calls LoadInvoiceDetails. That method copies the invoice's
 * header fields and totals into text blocks and fills the collection with the sale items fetched
 * through SalesService by the invoice's SaleId. Printing goes through a PrintDialog and a visual
 * built by a fresh SalesPage from the same SaleId. CreateProfessionalInvoicePrint builds a
 * separate fixed-width layout from the invoice fields and the loaded item collection, so it
 * depends on LoadInvoiceDetails having run first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.ObjectModel;
using OBRENEX.Models;
using OBRENEX.Database;
using OBRENEX.Services;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace OBRENEX.Views
{
    public partial class InvoiceDetailsWindow : Window
    {
        /// <summary>
        /// Invoice passed to the constructor; every display and print path reads from it, and no
        /// shown code reassigns it afterwards.
        /// </summary>
        private Invoice selectedInvoice;
        /// <summary>
        /// Created once per window and used only to look up the sale behind the invoice.
        /// </summary>
        private SalesService salesService;
        /// <summary>
        /// Rows shown in InvoiceItemsGrid; as an ObservableCollection, each Clear and Add updates
        /// the grid without reassigning ItemsSource. CreateProfessionalInvoicePrint also reads its
        /// item rows from here.
        /// </summary>
        private ObservableCollection<SaleItem> invoiceItems;

        /// <summary>
        /// The invoice is dereferenced in LoadInvoiceDetails without a null check, so a null
        /// invoice ends in that method's error message box rather than a constructor exception.
        /// </summary>
        public InvoiceDetailsWindow(Invoice invoice)
        {
            InitializeComponent();
            selectedInvoice = invoice;
            salesService = new SalesService();
            invoiceItems = new ObservableCollection<SaleItem>();
            // The grid is bound before loading so the items added in LoadInvoiceDetails appear
            // through collection change notifications.
            InvoiceItemsGrid.ItemsSource = invoiceItems;
            LoadInvoiceDetails();
        }

        /// <summary>
        /// Fills the header text blocks, the totals and the item collection in that order. Any
        /// exception is caught and shown, leaving every field after the failing step unfilled.
        /// </summary>
        private void LoadInvoiceDetails()
        {
            try
            {
                // Display invoice details
                InvoiceNumberText.Text = selectedInvoice.InvoiceNumber;
                InvoiceDateText.Text = selectedInvoice.InvoiceDate.ToString("dd/MM/yyyy HH:mm");
                CustomerNameText.Text = selectedInvoice.CustomerName;
                CustomerPhoneText.Text = selectedInvoice.CustomerPhone;
                // A null payment method or status is shown as Cash or Paid; customer name and
                // phone get no fallback in this view.
                PaymentMethodText.Text = selectedInvoice.PaymentMethod ?? "Cash";
                StatusText.Text = selectedInvoice.Status ?? "Paid";

                // Display totals
                TotalAmountText.Text = $"Rs. {selectedInvoice.TotalAmount:F2}";
                // Each amount uses two fixed decimals after an Rs. prefix, so a value of 1234.5 is
                // shown as Rs. 1234.50.
                DiscountAmountText.Text = $"Rs. {selectedInvoice.DiscountAmount:F2}";
                TaxAmountText.Text = $"Rs. {selectedInvoice.TaxAmount:F2}";
                NetAmountText.Text = $"Rs. {selectedInvoice.NetAmount:F2}";

                // Load invoice items
                var sale = salesService.GetSaleById(selectedInvoice.SaleId);
                // If the sale is not found or has no item list, the grid keeps whatever it already
                // held, which on first load is nothing.
                if (sale != null && sale.SaleItems != null)
                {
                    // Cleared before refilling so a second call does not duplicate rows.
                    invoiceItems.Clear();
                    foreach (var item in sale.SaleItems)
                    {
                        invoiceItems.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// The invoice's SaleId must be positive to identify the sale whose printout is built.
        /// </summary>
        private void PrintInvoice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (selectedInvoice.SaleId <= 0)
                {
                    MessageBox.Show("Sale ID not found for this invoice.");
                    return;
                }

                var printDialog = new System.Windows.Controls.PrintDialog();
                // ShowDialog returns false or null when the user cancels, and then nothing is
                // printed.
                if (printDialog.ShowDialog() == true)
                {
                    // Create a temporary SalesPage to use its CreateProfessionalSalesInvoicePrint method
                    var tempSalesPage = new SalesPage();
                    // A throwaway SalesPage instance is created only to build the print visual for
                    // this SaleId; the page itself is never shown.
                    var printContent = tempSalesPage.CreateProfessionalSalesInvoicePrint(selectedInvoice.SaleId);
                    // The second argument names the print job.
                    printDialog.PrintVisual(printContent, "Invoice " + selectedInvoice.InvoiceNumber);
                    // This only reports that PrintVisual returned without throwing.
                    MessageBox.Show("Invoice printed successfully");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the dialog, the layout or the printing all end here, so the
                // window stays open.
                MessageBox.Show($"Print error: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds a 750-unit-wide bordered layout stacked top to bottom: header, invoice info,
        /// customer block with barcode, item table, summary box and footer. Its item rows reflect
        /// whatever LoadInvoiceDetails put into invoiceItems.
        /// </summary>
        private FrameworkElement CreateProfessionalInvoicePrint()
        {
            var container = new Border
            {
                Width = 750,
                Padding = new Thickness(40),
                Background = Brushes.White,
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1)
            };

            var mainStack = new StackPanel { Margin = new Thickness(0) };

            // Header
            var headerStack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 15) };
            headerStack.Children.Add(new TextBlock
            {
                Text = "═══════════════════════════════════════════════════════════════",
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            headerStack.Children.Add(new TextBlock
            {
                Text = "Quavefen POS",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            headerStack.Children.Add(new TextBlock
            {
                Text = "PROFESSIONAL TAX INVOICE",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            headerStack.Children.Add(new TextBlock
            {
                Text = "Quavefen POS - INVOICE",
                FontSize = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            headerStack.Children.Add(new TextBlock
            {
                Text = "═══════════════════════════════════════════════════════════════",
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            mainStack.Children.Add(headerStack);

            // Invoice Info Row
            var infoRow = new Grid { Margin = new Thickness(0, 10, 0, 10) };
            // Two equal star columns split the row in half: invoice number and date on the left,
            // payment and status on the right.
            infoRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            infoRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var leftInfo = new StackPanel();
            leftInfo.Children.Add(new TextBlock { Text = $"Invoice #: {selectedInvoice.InvoiceNumber}", FontSize = 11, FontWeight = FontWeights.Bold });
            leftInfo.Children.Add(new TextBlock { Text = $"Date: {selectedInvoice.InvoiceDate:dd/MM/yyyy HH:mm}", FontSize = 11 });

            var rightInfo = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            rightInfo.Children.Add(new TextBlock { Text = $"Payment: {selectedInvoice.PaymentMethod ?? "Cash"}", FontSize = 11, FontWeight = FontWeights.Bold });
            rightInfo.Children.Add(new TextBlock { Text = $"Status: {selectedInvoice.Status ?? "Paid"}", FontSize = 11 });

            Grid.SetColumn(leftInfo, 0);
            Grid.SetColumn(rightInfo, 1);
            infoRow.Children.Add(leftInfo);
            infoRow.Children.Add(rightInfo);
            mainStack.Children.Add(infoRow);

            // Customer Section with border
            var customerBorder = new Border
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(0, 8, 0, 8),
                Margin = new Thickness(0, 5, 0, 10)
            };
            var customerStack = new StackPanel();
            customerStack.Children.Add(new TextBlock { Text = "CUSTOMER INFORMATION", FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 5) });
            // Unlike the window view, null customer fields get print fallbacks here: Walk-in
            // Customer and N/A.
            customerStack.Children.Add(new TextBlock { Text = $"Name: {selectedInvoice.CustomerName ?? "Walk-in Customer"}", FontSize = 11 });
            customerStack.Children.Add(new TextBlock { Text = $"Phone: {selectedInvoice.CustomerPhone ?? "N/A"}", FontSize = 11 });
            
            // Barcode image
            try
            {
                // A null invoice number is passed as an empty string; if the generated data is
                // blank, no barcode image is added.
                string barcodeData = BarcodeService.GenerateInvoiceBarcode(selectedInvoice.InvoiceNumber ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(barcodeData))
                {
                    // The 800 by 120 image is disposed when this block ends, after it has been
                    // copied into PNG bytes.
                    using (var barcodeImg = BarcodeService.GenerateBarcode(barcodeData, 800, 120))
                    {
                        if (barcodeImg != null)
                        {
                            using (var memStream = new MemoryStream())
                            {
                                barcodeImg.Save(memStream, ImageFormat.Png);
                                // Rewinds the stream after writing so BitmapImage reads the PNG
                                // from its first byte.
                                memStream.Position = 0;
                                var bitmapImage = new BitmapImage();
                                bitmapImage.BeginInit();
                                // OnLoad decodes the whole stream during EndInit, which is needed
                                // because the MemoryStream is disposed when its using block ends.
                                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                bitmapImage.StreamSource = memStream;
                                bitmapImage.EndInit();
                                // Freezing makes the bitmap read-only and usable from any thread.
                                bitmapImage.Freeze();

                                // Uniform keeps the aspect ratio: the scale is the smaller of
                                // 700/800 and 110/120, namely 0.875, so the image renders at 700
                                // by 105.
                                var barcodeImageControl = new System.Windows.Controls.Image
                                {
                                    Source = bitmapImage,
                                    Width = 700,
                                    Height = 110,
                                    Stretch = System.Windows.Media.Stretch.Uniform,
                                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                    Margin = new Thickness(0, 8, 0, 2)
                                };
                                customerStack.Children.Add(barcodeImageControl);
                            }
                        }
                    }
                }
            }
            catch { }
            
            // Barcode data text below the barcode
            try
            {
                // Barcode image failures above are swallowed and the image is skipped. This
                // separate block still adds the barcode text, regenerated from the invoice number,
                // when that number is not blank.
                if (!string.IsNullOrWhiteSpace(selectedInvoice.InvoiceNumber))
                {
                    string invoiceBarcodeData = BarcodeService.GenerateInvoiceBarcode(selectedInvoice.InvoiceNumber ?? string.Empty);
                    customerStack.Children.Add(new TextBlock { Text = invoiceBarcodeData, FontSize = 11, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                }
            }
            catch { }
            customerBorder.Child = customerStack;
            mainStack.Children.Add(customerBorder);

            // Items Details (with header)
            mainStack.Children.Add(new TextBlock
            {
                Text = "ITEMS DETAILS",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 15, 0, 5)
            });

            var itemsStack = new StackPanel();
            itemsStack.Children.Add(new TextBlock { Text = "────────────────────────────────────────────────────────────────────────────────", FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 9 });
            // Column widths are 38, 6, 14 and 16 characters, 74 in all. The monospaced Consolas
            // font keeps padded strings lined up as columns.
            var itemsHeader = new TextBlock
            {
                Text = "Item Name".PadRight(38) + "Qty".PadLeft(6) + "Unit Price".PadLeft(14) + "Total".PadLeft(16),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 10,
                FontWeight = FontWeights.Bold
            };
            itemsStack.Children.Add(itemsHeader);
            itemsStack.Children.Add(new TextBlock { Text = "────────────────────────────────────────────────────────────────────────────────", FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 9 });

            foreach (var item in invoiceItems)
            {
                // Names are cut to 37 characters, so the 38-wide column always leaves at least one
                // space before the quantity. A null ProductName would throw here and abort the
                // whole layout.
                string itemName = item.ProductName.Length > 37 ? item.ProductName.Substring(0, 37) : item.ProductName;
                // Numbers are right-aligned. A quantity of 3 gets five leading spaces, and a unit
                // price of 12.5 becomes Rs.12.50 with six leading spaces in its 14-wide field.
                // PadLeft never truncates, so a longer value pushes later columns right.
                var itemRow = new TextBlock
                {
                    Text = itemName.PadRight(38) + item.Quantity.ToString().PadLeft(6) + $"Rs.{item.UnitPrice:F2}".PadLeft(14) + $"Rs.{item.TotalPrice:F2}".PadLeft(16),
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = 10
                };
                itemsStack.Children.Add(itemRow);
            }

            itemsStack.Children.Add(new TextBlock { Text = "────────────────────────────────────────────────────────────────────────────────", FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 9 });
            mainStack.Children.Add(itemsStack);

            // Summary Box
            var summaryBorder = new Border
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 15, 0, 10)
            };
            var summaryStack = new StackPanel();
            summaryStack.Children.Add(new TextBlock { Text = "INVOICE SUMMARY", FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
            // The alignment component right-aligns the amount in a field of the given width.
            // Rs.1500.00 is 10 characters, so in a 50-wide field it gets 40 leading spaces.
            summaryStack.Children.Add(new TextBlock { Text = $"Total Amount: {$"Rs.{selectedInvoice.TotalAmount:F2}",50}", FontSize = 11, FontFamily = new System.Windows.Media.FontFamily("Consolas") });
            summaryStack.Children.Add(new TextBlock { Text = $"Discount: {$"Rs.{selectedInvoice.DiscountAmount:F2}",53}", FontSize = 11, FontFamily = new System.Windows.Media.FontFamily("Consolas") });
            summaryStack.Children.Add(new TextBlock { Text = $"Tax: {$"Rs.{selectedInvoice.TaxAmount:F2}",56}", FontSize = 11, FontFamily = new System.Windows.Media.FontFamily("Consolas") });
            summaryStack.Children.Add(new TextBlock { Text = "═══════════════════════════════════════════════════════════════", FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 9, Margin = new Thickness(0, 5, 0, 5) });
            var netBold = new TextBlock
            {
                Text = $"NET AMOUNT: {$"Rs.{selectedInvoice.NetAmount:F2}",50}",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                FontFamily = new System.Windows.Media.FontFamily("Consolas")
            };
            summaryStack.Children.Add(netBold);
            summaryBorder.Child = summaryStack;
            mainStack.Children.Add(summaryBorder);

            // Footer
            var footerStack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 15, 0, 0) };
            footerStack.Children.Add(new TextBlock { Text = "Thank you for your business!", FontSize = 10, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            footerStack.Children.Add(new TextBlock { Text = "Please keep this receipt safe", FontSize = 9, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
            footerStack.Children.Add(new TextBlock { Text = "═══════════════════════════════════════════════════════════════", FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 9, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) });
            footerStack.Children.Add(new TextBlock { Text = "Developed by Quavefen Solutions - Quavefen POS", FontSize = 9, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
            mainStack.Children.Add(footerStack);

            container.Child = mainStack;
            return container;
        }

        /// <summary>
        /// Closes only this window; no invoice data is changed here.
        /// </summary>
        private void CloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
