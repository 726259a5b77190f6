/*
 * Builds HTML emails for invoices, low-stock alerts, daily reports and ready prescriptions, and
 * sends them over SMTP with SSL, authenticating as the configured sender. Each public method
 * builds a subject and a body with a private builder and passes both to SendEmailAsync.
 * ConfigureEmailSettings replaces the server, port, sender address and password used by later
 * sends; it does not change the display name used in subjects and headers.
 */
using System;
using System.Net.Mail;
using System.Net;
using System.Collections.Generic;
using System.Threading.Tasks;
using OBRENEX.Models;

namespace OBRENEX.Services
{
	public class EmailNotificationService
	{
		/// <summary>
		/// These defaults apply until ConfigureEmailSettings is called; with port 587 and
		/// EnableSsl, the client upgrades the plain connection using STARTTLS.
		/// </summary>
		private string _smtpServer = "smtp.gmail.com";
		private int _smtpPort = 587;
		private string _senderEmail = "your-pharmacy@gmail.com";
		private string _senderPassword = "your-app-password";
		private string _pharmacyName = "Quavefen POS";

		/// <summary>
		/// No validation is done here, so a bad host, port or credential surfaces only when a send
		/// fails.
		/// </summary>
		public void ConfigureEmailSettings(string smtpServer, int port, string senderEmail, string password)
		{
			_smtpServer = smtpServer;
			_smtpPort = port;
			_senderEmail = senderEmail;
			_senderPassword = password;
		}

		// Send invoice via email
		public async Task<bool> SendInvoiceEmail(Invoice invoice, List<SaleItem> items, string recipientEmail)
		{
			// A send either returns true or throws, so the bool result is true whenever the task
			// completes. Failures are wrapped twice, giving messages like "Error sending invoice
			// email: Error sending email: ...", and only the text of the original exception is
			// kept.
			try
			{
				var subject = $"Invoice #{invoice.InvoiceNumber} - {_pharmacyName}";
				var body = BuildInvoiceEmailBody(invoice, items);

				return await SendEmailAsync(recipientEmail, subject, body, isHtml: true);
			}
			catch (Exception ex)
			{
				throw new Exception("Error sending invoice email: " + ex.Message);
			}
		}

		// Send low stock alert
		public async Task<bool> SendLowStockAlert(List<Product> Products, string recipientEmail)
		{
			// Status is worked out for each product in the body builder; this method sends
			// whatever list it is given.
			try
			{
				var subject = "Low Stock Alert - Action Required";
				var body = BuildLowStockAlertBody(Products);

				return await SendEmailAsync(recipientEmail, subject, body, isHtml: true);
			}
			catch (Exception ex)
			{
				throw new Exception("Error sending low stock alert: " + ex.Message);
			}
		}

		// Send daily sales report
		public async Task<bool> SendDailyReport(Dictionary<string, string> reportData, string recipientEmail)
		{
			try
			{
				// The date in the subject and the date in the body heading both come from the
				// local clock, read separately.
				var subject = $"Daily Report - {_pharmacyName} - {DateTime.Now:dd/MM/yyyy}";
				var body = BuildDailyReportBody(reportData);

				return await SendEmailAsync(recipientEmail, subject, body, isHtml: true);
			}
			catch (Exception ex)
			{
				throw new Exception("Error sending daily report: " + ex.Message);
			}
		}

		// Send prescription notification
		public async Task<bool> SendPrescriptionNotification(Prescription prescription, string recipientEmail)
		{
			try
			{
				var subject = "Prescription Ready - " + prescription.PrescriptionNumber;
				var body = BuildPrescriptionNotificationBody(prescription);

				return await SendEmailAsync(recipientEmail, subject, body, isHtml: true);
			}
			catch (Exception ex)
			{
				throw new Exception("Error sending prescription notification: " + ex.Message);
			}
		}

		// Private helper methods
		private async Task<bool> SendEmailAsync(string recipientEmail, string subject, string body, bool isHtml = false)
		{
			try
			{
				// Client and message are disposed after each send, so every email opens its own
				// SMTP connection.
				using (var smtpClient = new SmtpClient(_smtpServer, _smtpPort))
				{
					smtpClient.EnableSsl = true;
					smtpClient.Credentials = new NetworkCredential(_senderEmail, _senderPassword);

					using (var mailMessage = new MailMessage(_senderEmail, recipientEmail))
					{
						mailMessage.Subject = subject;
						mailMessage.Body = body;
						mailMessage.IsBodyHtml = isHtml;

						await smtpClient.SendMailAsync(mailMessage);
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Error sending email: " + ex.Message);
			}
		}

		private string BuildInvoiceEmailBody(Invoice invoice, List<SaleItem> items)
		{
			// In this verbatim interpolated string every literal CSS brace is doubled, as {{ and
			// }}, so that only the single-brace expressions, such as the invoice number, are
			// evaluated.
			var body = $@"
<!DOCTYPE html>
<html>
<head>
    <style>
        body {{ font-family: Arial, sans-serif; }}
        .container {{ max-width: 600px; margin: 0 auto; }}
        .header {{ background-color: #007bff; color: white; padding: 20px; text-align: center; }}
        .details {{ margin: 20px 0; }}
        table {{ width: 100%; border-collapse: collapse; margin: 20px 0; }}
        th, td {{ border: 1px solid #ddd; padding: 10px; text-align: left; }}
        th {{ background-color: #f2f2f2; }}
        .total {{ font-weight: bold; }}
        .footer {{ text-align: center; color: #666; font-size: 12px; margin-top: 20px; }}
    </style>
</head>
<body>
    <div class='container'>
        <div class='header'>
            <h1>{_pharmacyName}</h1>
            <p>Invoice Receipt</p>
        </div>
        
        <div class='details'>
            <p><strong>Invoice Number:</strong> {invoice.InvoiceNumber}</p>
            <p><strong>Date:</strong> {invoice.InvoiceDate:dd/MM/yyyy HH:mm}</p>
            <p><strong>Customer Name:</strong> {invoice.CustomerName}</p>
            <p><strong>Phone:</strong> {invoice.CustomerPhone}</p>
            <p><strong>Address:</strong> {invoice.CustomerAddress}</p>
        </div>

        <table>
            <tr>
                <th>Item</th>
                <th>Quantity</th>
                <th>Unit Price</th>
                <th>Total</th>
            </tr>";

			// Adds one table row per sale item, and an empty list leaves a table with only the
			// header row. Amounts use F2, so 12.5 renders as PKR 12.50.
			foreach (var item in items)
			{
				body += $@"
            <tr>
                <td>{item.ProductName}</td>
                <td>{item.Quantity}</td>
                <td>PKR {item.UnitPrice:F2}</td>
                <td>PKR {item.TotalPrice:F2}</td>
            </tr>";
			}

			// The subtotal line shows invoice.TotalAmount; the discount, tax and net amounts are
			// printed as stored on the invoice and are not recalculated here.
			body += $@"
        </table>

        <div class='details'>
            <p><strong>Subtotal:</strong> PKR {invoice.TotalAmount:F2}</p>
            <p><strong>Discount:</strong> PKR {invoice.DiscountAmount:F2}</p>
            <p><strong>Tax:</strong> PKR {invoice.TaxAmount:F2}</p>
            <p class='total'><strong>Net Amount: PKR {invoice.NetAmount:F2}</strong></p>
            <p><strong>Payment Method:</strong> {invoice.PaymentMethod}</p>
        </div>

        <div class='footer'>
            <p>Thank you for your purchase!</p>
            <p>For queries, please contact us.</p>
        </div>
    </div>
</body>
</html>";

			return body;
		}

		private string BuildLowStockAlertBody(List<Product> Products)
		{
			// This is a plain verbatim string, not an interpolated one, so its CSS keeps single
			// braces; only the row text added in the loop is interpolated.
			var body = @"
<!DOCTYPE html>
<html>
<head>
    <style>
        body { font-family: Arial, sans-serif; }
        table { width: 100%; border-collapse: collapse; }
        th, td { border: 1px solid #ddd; padding: 10px; text-align: left; }
        th { background-color: #ff9800; color: white; }
        .warning { color: #ff6b6b; font-weight: bold; }
    </style>
</head>
<body>
    <h2 class='warning'>⚠️ Low Stock Alert</h2>
    <p>The following Products have low stock levels:</p>
    
    <table>
        <tr>
            <th>Product Name</th>
            <th>Current Stock</th>
            <th>Reorder Level</th>
            <th>Status</th>
        </tr>";

			foreach (var Product in Products)
			{
				// Exactly zero on hand reads OUT OF STOCK; any other quantity, including a
				// negative one, reads LOW STOCK.
				var status = Product.QuantityInStock == 0 ? "OUT OF STOCK" : "LOW STOCK";
				// The name column shows the product's GenericName.
				body += $@"
        <tr>
            <td>{Product.GenericName}</td>
            <td>{Product.QuantityInStock}</td>
            <td>{Product.ReorderLevel}</td>
            <td class='warning'>{status}</td>
        </tr>";
			}

			body += @"
    </table>
    
    <p>Please place an order immediately to avoid stockouts.</p>
</body>
</html>";

			return body;
		}

		private string BuildDailyReportBody(Dictionary<string, string> reportData)
		{
			var body = $@"
<!DOCTYPE html>
<html>
<head>
    <style>
        body {{ font-family: Arial, sans-serif; }}
        table {{ width: 100%; border-collapse: collapse; }}
        th, td {{ border: 1px solid #ddd; padding: 10px; text-align: left; }}
        th {{ background-color: #4CAF50; color: white; }}
    </style>
</head>
<body>
    <h2>Daily Report - {DateTime.Now:dd/MM/yyyy}</h2>
    
    <table>
        <tr>
            <th>Metric</th>
            <th>Value</th>
        </tr>";

			// Rows follow the dictionary's enumeration order, one row per key and value pair, with
			// both shown as given.
			foreach (var item in reportData)
			{
				body += $@"
        <tr>
            <td>{item.Key}</td>
            <td>{item.Value}</td>
        </tr>";
			}

			body += @"
    </table>
</body>
</html>";

			return body;
		}

		private string BuildPrescriptionNotificationBody(Prescription prescription)
		{
			// A single interpolated template with no loop; TotalCost is formatted to two decimals
			// like the invoice amounts.
			return $@"
<!DOCTYPE html>
<html>
<head>
    <style>
        body {{ font-family: Arial, sans-serif; }}
        .notification {{ background-color: #d4edda; border: 1px solid #c3e6cb; padding: 15px; }}
        .details {{ margin: 20px 0; }}
    </style>
</head>
<body>
    <div class='notification'>
        <h3>✓ Prescription Ready for Collection</h3>
        <div class='details'>
            <p><strong>Prescription Number:</strong> {prescription.PrescriptionNumber}</p>
            <p><strong>Patient Name:</strong> {prescription.PatientName}</p>
            <p><strong>Doctor:</strong> {prescription.DoctorName}</p>
            <p><strong>Total Cost:</strong> PKR {prescription.TotalCost:F2}</p>
            <p>Your prescription is ready for collection. Please contact us for pickup.</p>
        </div>
    </div>
</body>
</html>";
		}
	}
}
