/*
 * Renders one invoice as an A4 PDF with iTextSharp. The page holds a header with business details
 * kept in private fields, invoice and customer/payment blocks, an item table, a totals block and a
 * footer. GenerateInvoicePdf opens the document and then calls the private Add helpers in a fixed
 * order; each helper appends to the same Document, so that call order is the top-to-bottom order
 * on the page. All text is set in Courier through GetCourierFont. The method returns true on
 * success and otherwise throws, so it never returns false.
 */
using OBRENEX.Models;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.IO;

namespace OBRENEX.Services
{
    public class AdvancedPdfInvoiceService
    {
        /// <summary>
        /// These business details are printed in the header; they are set in the field
        /// initializers, not read from the invoice.
        /// </summary>
        private string _pharmacyName = "Quavefen POS";
        private string _pharmacyPhone = "+92-XXX-XXXXXXX";
        private string _pharmacyAddress = "123 Medical Street, Pharmacy City";
        private string _pharmacyLicense = "LIC-2024-12345";

        /// <summary>
        /// invoice supplies the header, customer, summary and footer fields, and saleItems supplies
        /// the table rows; the rows are not checked against the invoice totals.
        /// </summary>
        public bool GenerateInvoicePdf(Invoice invoice, List<SaleItem> saleItems, string outputPath)
        {
            try
            {
                // The page is A4 with 10-point margins on all four sides. The writer is attached
                // before Open so that added content goes to the file stream.
                Document doc = new Document(PageSize.A4, 10, 10, 10, 10);
                PdfWriter.GetInstance(doc, new FileStream(outputPath, FileMode.Create));
                doc.Open();

                // Header
                AddHeader(doc);

                // Invoice Info
                AddInvoiceInfo(doc, invoice);

                // Customer Info
                AddCustomerInfo(doc, invoice);

                // Items Table
                AddItemsTable(doc, saleItems, invoice);

                // Summary
                AddSummary(doc, invoice);

                // Footer
                AddFooter(doc, invoice);

                // Close completes the PDF; without it the output is not a complete PDF file.
                doc.Close();
                return true;
            }
            catch (Exception ex)
            {
                // Only the message text of the underlying failure reaches the caller.
                throw new Exception("Error generating PDF invoice: " + ex.Message);
            }
        }

        private void AddHeader(Document doc)
        {
            PdfPTable headerTable = new PdfPTable(2);
            headerTable.WidthPercentage = 100;

            // Left side - Pharmacy info
            PdfPCell leftCell = new PdfPCell(new Phrase(_pharmacyName, GetCourierFont(18, Font.BOLD)));
            leftCell.Border = 0;
            headerTable.AddCell(leftCell);

            // Right side - Invoice date
            PdfPCell rightCell = new PdfPCell(new Phrase(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), GetCourierFont(10)));
            rightCell.Border = 0;
            rightCell.HorizontalAlignment = Element.ALIGN_RIGHT;
            headerTable.AddCell(rightCell);

            doc.Add(headerTable);

            // Phone/License
            Paragraph phoneLicense = new Paragraph();
            phoneLicense.Add(new Chunk($"Phone: {_pharmacyPhone} | License: {_pharmacyLicense}\n", GetCourierFont(9)));
            phoneLicense.Add(new Chunk(_pharmacyAddress, GetCourierFont(9)));
            phoneLicense.Alignment = Element.ALIGN_CENTER;
            doc.Add(phoneLicense);

            // An empty paragraph adds vertical space; the other sections end the same way.
            doc.Add(new Paragraph("\n"));
        }

        private void AddInvoiceInfo(Document doc, Invoice invoice)
        {
            Paragraph invoiceInfo = new Paragraph();
            invoiceInfo.Add(new Chunk($"Invoice # {invoice.InvoiceNumber}\n", GetCourierFont(12, Font.BOLD)));
            invoiceInfo.Add(new Chunk($"Date: {invoice.InvoiceDate:dd/MM/yyyy HH:mm}\n", GetCourierFont(10)));
            invoiceInfo.Add(new Chunk($"Status: {invoice.Status}\n", GetCourierFont(10)));
            doc.Add(invoiceInfo);

            doc.Add(new Paragraph("\n"));
        }

        private void AddCustomerInfo(Document doc, Invoice invoice)
        {
            PdfPTable customerTable = new PdfPTable(2);
            customerTable.WidthPercentage = 100;
            // The two equal halves hold the customer details on the left and the payment method
            // and sale id on the right, each boxed with 5-point padding.
            customerTable.SetWidths(new float[] { 50, 50 });

            // Bill To
            Phrase billToContent = new Phrase();
            billToContent.Add(new Chunk("Customer Information:\n", GetCourierFont(10, Font.BOLD)));
            billToContent.Add(new Chunk($"Name: {invoice.CustomerName}\n", GetCourierFont(9)));
            billToContent.Add(new Chunk($"Phone: {invoice.CustomerPhone}\n", GetCourierFont(9)));
            billToContent.Add(new Chunk($"Address: {invoice.CustomerAddress}", GetCourierFont(9)));

            PdfPCell billToCell = new PdfPCell(billToContent);
            billToCell.Border = Rectangle.BOX;
            billToCell.Padding = 5;
            customerTable.AddCell(billToCell);

            // Payment Details
            Phrase paymentContent = new Phrase();
            paymentContent.Add(new Chunk("Payment Details:\n", GetCourierFont(10, Font.BOLD)));
            paymentContent.Add(new Chunk($"Method: {invoice.PaymentMethod}\n", GetCourierFont(9)));
            paymentContent.Add(new Chunk($"Sale ID: {invoice.SaleId}", GetCourierFont(9)));

            PdfPCell paymentCell = new PdfPCell(paymentContent);
            paymentCell.Border = Rectangle.BOX;
            paymentCell.Padding = 5;
            customerTable.AddCell(paymentCell);

            doc.Add(customerTable);
            doc.Add(new Paragraph("\n"));
        }

        private void AddItemsTable(Document doc, List<SaleItem> items, Invoice invoice)
        {
            PdfPTable table = new PdfPTable(6);
            table.WidthPercentage = 100;
            // The relative widths sum to 100, so the product column gets 30% of the table width
            // and the # column 10%.
            table.SetWidths(new float[] { 10, 30, 15, 15, 15, 15 });

            // Header
            string[] headers = { "#", "Product", "Batch", "Qty", "Unit Price", "Total" };
            // PdfPTable fills cells left to right and wraps every six cells. The six headers form
            // the first row, and each item must add exactly six cells to keep the columns aligned.
            foreach (string h in headers)
            {
                PdfPCell h_cell = new PdfPCell(new Phrase(h, GetCourierFont(10, Font.BOLD)));
                h_cell.BackgroundColor = BaseColor.LightGray;
                h_cell.HorizontalAlignment = Element.ALIGN_CENTER;
                table.AddCell(h_cell);
            }

            // Items
            int count = 1;
            foreach (var item in items)
            {
                table.AddCell(new PdfPCell(new Phrase(count.ToString(), GetCourierFont(9))));
                // A null product name prints as an empty cell.
                table.AddCell(new PdfPCell(new Phrase(item.ProductName ?? "", GetCourierFont(9))));
                table.AddCell(new PdfPCell(new Phrase(item.BatchNumber, GetCourierFont(9))));
                table.AddCell(new PdfPCell(new Phrase(item.Quantity.ToString(), GetCourierFont(9))) { HorizontalAlignment = Element.ALIGN_RIGHT });
                table.AddCell(new PdfPCell(new Phrase($"{item.UnitPrice:F2}", GetCourierFont(9))) { HorizontalAlignment = Element.ALIGN_RIGHT });
                table.AddCell(new PdfPCell(new Phrase($"{item.TotalPrice:F2}", GetCourierFont(9))) { HorizontalAlignment = Element.ALIGN_RIGHT });
                count++;
            }

            doc.Add(table);
            doc.Add(new Paragraph("\n"));
        }

        private void AddSummary(Document doc, Invoice invoice)
        {
            // This half-width table sits at the right edge, and each CreateSummaryCell call fills
            // one of its cells.
            PdfPTable summaryTable = new PdfPTable(2);
            summaryTable.WidthPercentage = 50;
            summaryTable.SetWidths(new float[] { 50, 50 });
            summaryTable.HorizontalAlignment = Element.ALIGN_RIGHT;

            summaryTable.AddCell(CreateSummaryCell("Subtotal:", invoice.TotalAmount.ToString("F2"), false));
            summaryTable.AddCell(CreateSummaryCell("Discount:", invoice.DiscountAmount.ToString("F2"), false));
            summaryTable.AddCell(CreateSummaryCell("Tax:", invoice.TaxAmount.ToString("F2"), false));
            // Only the Net Amount entry uses the bold, larger, grey-backed style.
            summaryTable.AddCell(CreateSummaryCell("Net Amount:", invoice.NetAmount.ToString("F2"), true));

            doc.Add(summaryTable);
            doc.Add(new Paragraph("\n"));
        }

        /// <summary>
        /// Builds one label/value pair as a borderless cell that wraps a nested two-column table,
        /// with the value right-aligned. isBold switches the font (11 bold or 10 normal) and the
        /// background (light grey or white).
        /// </summary>
        private PdfPCell CreateSummaryCell(string label, string value, bool isBold)
        {
            Font font = isBold ? GetCourierFont(11, Font.BOLD) : GetCourierFont(10);
            BaseColor bgColor = isBold ? BaseColor.LightGray : BaseColor.White;

            PdfPCell labelCell = new PdfPCell(new Phrase(label, font));
            labelCell.Border = 0;
            labelCell.BackgroundColor = bgColor;

            PdfPCell valueCell = new PdfPCell(new Phrase(value, font));
            valueCell.Border = 0;
            valueCell.HorizontalAlignment = Element.ALIGN_RIGHT;
            valueCell.BackgroundColor = bgColor;

            PdfPTable subTable = new PdfPTable(2);
            subTable.SetWidths(new float[] { 50, 50 });
            subTable.AddCell(labelCell);
            subTable.AddCell(valueCell);

            PdfPCell mainCell = new PdfPCell(subTable);
            mainCell.Border = 0;

            return mainCell;
        }

        /// <summary>
        /// All text in the PDF gets its font here. style defaults to normal, so callers pass only a
        /// size for regular text.
        /// </summary>
        private Font GetCourierFont(float size, int style = Font.NORMAL)
        {
            return FontFactory.GetFont("Courier", size, style);
        }

        private void AddFooter(Document doc, Invoice invoice)
        {
            doc.Add(new Paragraph("\n"));

            Paragraph footer = new Paragraph();
            footer.Add(new Chunk($"Thank you for your purchase!\n", GetCourierFont(10, Font.BOLD)));
            footer.Add(new Chunk($"Please keep this invoice for your records.\n", GetCourierFont(9)));
            // Notes are printed as they are; when they are empty, the line shows only the label.
            footer.Add(new Chunk($"Notes: {invoice.Notes}\n\n", GetCourierFont(9)));
            footer.Add(new Chunk($"For any queries, please contact us.", GetCourierFont(9)));
            footer.Alignment = Element.ALIGN_CENTER;

            doc.Add(footer);
        }
    }
}
