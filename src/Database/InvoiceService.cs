/*
 * Stores and reads invoice rows in the MySQL Invoices table and renders one invoice as a printable
 * HTML page. Every query opens its own connection from DatabaseConfig.ConnectionString. Every
 * query also scopes rows to CurrentUser.Instance's user_uuid, using an empty string when no user
 * is set, so writes and reads must run under the same current user to see each other.
 * CreateInvoice first calls GenerateInvoiceNumber on a separate connection, stamps the number and
 * creation time onto the caller's object, then inserts the row and returns its id. The readers map
 * columns back into Invoice objects. GenerateInvoiceHTML works only from the Invoice and SaleItem
 * values it is given and touches no database.
 */
using System;
using System.Collections.Generic;
using System.Net;
using MySql.Data.MySqlClient;
using OBRENEX.Models;
using OBRENEX.Config;

namespace OBRENEX.Database
{
    public class InvoiceService
    {
        /// <summary>
        /// Returns the auto-increment id of the new row, read from the SELECT LAST_INSERT_ID() that
        /// follows the INSERT in the same command and connection. InvoiceNumber and CreatedDate are
        /// written onto the passed invoice before any insert work, so the caller's object keeps
        /// them even if the insert later fails. Any failure, including one from
        /// GenerateInvoiceNumber, is rethrown as a plain Exception whose message is the prefix plus
        /// the original message.
        /// </summary>
        public int CreateInvoice(Invoice invoice)
        {
            try
            {
                string invoiceNumber = GenerateInvoiceNumber();
                invoice.InvoiceNumber = invoiceNumber;
                // CreatedDate is set here from the local clock rather than taken from the caller,
                // and it drives the newest-first ordering in GetAllInvoices and
                // GetInvoicesByCustomer.
                invoice.CreatedDate = DateTime.Now;

                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    string query = @"
                        INSERT INTO Invoices (user_id, user_uuid, SaleId, InvoiceNumber, InvoiceDate, CustomerName, CustomerPhone, 
                        CustomerAddress, TotalAmount, DiscountAmount, TaxAmount, NetAmount, PaymentMethod, Status, CreatedDate, Notes)
                        VALUES (@user_id, @user_uuid, @saleId, @invoiceNumber, @invoiceDate, @customerName, @customerPhone, 
                        @customerAddress, @totalAmount, @discountAmount, @taxAmount, @netAmount, @paymentMethod, @status, @createdDate, @notes);
                        SELECT LAST_INSERT_ID();";

                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        // user_id falls back to the user's Id when user_id is null, and to SQL
                        // NULL when there is no current user at all; the cast to object lets
                        // DBNull.Value join the same ?? chain.
                        cmd.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? CurrentUser.Instance?.Id ?? (object)DBNull.Value);
                // An absent user writes an empty user_uuid, and every reader here filters with the
                // same empty-string fallback, so such rows are visible only when no user is set.
                cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        cmd.Parameters.AddWithValue("@saleId", invoice.SaleId);
                        cmd.Parameters.AddWithValue("@invoiceNumber", invoice.InvoiceNumber);
                        // Dates are sent as strings in MySQL's DATETIME literal form, yyyy-MM-dd
                        // HH:mm:ss, so seconds are kept and fractions of a second are dropped.
                        cmd.Parameters.AddWithValue("@invoiceDate", invoice.InvoiceDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@customerName", invoice.CustomerName ?? "");
                        cmd.Parameters.AddWithValue("@customerPhone", invoice.CustomerPhone ?? "");
                        cmd.Parameters.AddWithValue("@customerAddress", invoice.CustomerAddress ?? "");
                        cmd.Parameters.AddWithValue("@totalAmount", invoice.TotalAmount);
                        cmd.Parameters.AddWithValue("@discountAmount", invoice.DiscountAmount);
                        cmd.Parameters.AddWithValue("@taxAmount", invoice.TaxAmount);
                        cmd.Parameters.AddWithValue("@netAmount", invoice.NetAmount);
                        cmd.Parameters.AddWithValue("@paymentMethod", invoice.PaymentMethod ?? "");
                        // A null Status is stored as Paid, while the other null text fields become
                        // empty strings rather than SQL NULL.
                        cmd.Parameters.AddWithValue("@status", invoice.Status ?? "Paid");
                        cmd.Parameters.AddWithValue("@createdDate", invoice.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@notes", invoice.Notes ?? "");

                        // ExecuteScalar returns the first column of the first result row, which
                        // here is the LAST_INSERT_ID value, converted to int for the caller.
                        return Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error creating invoice: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the next invoice number for the current user and today's date: a six-digit yyMMdd
        /// prefix followed by a counter padded to at least four digits. It takes the highest
        /// counter already stored under that prefix for this user_uuid and adds one, or starts at 1
        /// when there is none. For example, if the user's numbers today run from prefix+0001 to
        /// prefix+0012, the query returns 12 and the result is the prefix followed by 0013.
        /// Counters are kept per user, so two users can hold the same invoice number.
        /// </summary>
        private string GenerateInvoiceNumber()
        {
            using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                conn.Open();
                // The yy format keeps the prefix at exactly six characters, and the SUBSTRING
                // positions in the query depend on that length.
                string datePrefix = DateTime.Now.ToString("yyMMdd");
                
                // Get the highest sequential number used on the current date for the current user
                string query = @"
                    SELECT MAX(CAST(SUBSTRING(InvoiceNumber, 7) AS UNSIGNED))
                    FROM Invoices 
                    WHERE InvoiceNumber REGEXP '^[0-9]{6}[0-9]*$' 
                      AND SUBSTRING(InvoiceNumber, 1, 6) = @datePrefix
                      AND user_uuid = @user_uuid";
                      
                // The REGEXP keeps only all-digit numbers, so the CAST never meets letters.
                // SUBSTRING is 1-based, so position 7 starts right after the six-character prefix.
                using (var cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                    cmd.Parameters.AddWithValue("@datePrefix", datePrefix);
                    
                    object result = cmd.ExecuteScalar();
                    int counter = 1;
                    
                    // MAX over no matching rows gives SQL NULL, which arrives as DBNull.Value, so
                    // the counter stays at 1 for the user's first invoice of the day.
                    if (result != null && result != DBNull.Value)
                    {
                        counter = Convert.ToInt32(result) + 1;
                    }
                    
                    // D4 pads to four digits but does not cap the value: counter 7 becomes 0007,
                    // and 10000 is written in full as five digits, which still matches the
                    // all-digit pattern on the next call.
                    return $"{datePrefix}{counter:D4}";
                }
            }
        }

        /// <summary>
        /// Returns every invoice of the current user, newest CreatedDate first, or an empty list
        /// when there are none. This mapping does not set CreatedDate or Notes, so those keep the
        /// Invoice defaults on the returned objects.
        /// </summary>
        public List<Invoice> GetAllInvoices()
        {
            var invoices = new List<Invoice>();
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    string query = "SELECT * FROM Invoices WHERE user_uuid = @user_uuid ORDER BY CreatedDate DESC";
                    using (var cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Text columns use ToString, which turns SQL NULL into an empty
                                // string. Convert.ToInt32 and Convert.ToDecimal throw on NULL, so
                                // a NULL SaleId or amount stops the whole read and goes through
                                // the catch below. InvoiceDate is turned into text and parsed back
                                // with DateTime.Parse under the current culture.
                                invoices.Add(new Invoice
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    SaleId = Convert.ToInt32(reader["SaleId"]),
                                    InvoiceNumber = reader["InvoiceNumber"].ToString(),
                                    InvoiceDate = DateTime.Parse(reader["InvoiceDate"].ToString()),
                                    CustomerName = reader["CustomerName"].ToString(),
                                    CustomerPhone = reader["CustomerPhone"].ToString(),
                                    CustomerAddress = reader["CustomerAddress"].ToString(),
                                    TotalAmount = Convert.ToDecimal(reader["TotalAmount"]),
                                    DiscountAmount = Convert.ToDecimal(reader["DiscountAmount"]),
                                    TaxAmount = Convert.ToDecimal(reader["TaxAmount"]),
                                    NetAmount = Convert.ToDecimal(reader["NetAmount"]),
                                    PaymentMethod = reader["PaymentMethod"].ToString(),
                                    Status = reader["Status"].ToString()
                                });
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error retrieving invoices: {ex.Message}");
            }
            return invoices;
        }

        /// <summary>
        /// Returns the current user's invoice with exactly this number, or null when none matches.
        /// Numbers are unique only per user, so the user_uuid filter is what narrows the result to
        /// one row; if several rows still match, only the first one read is returned. Unlike
        /// GetAllInvoices it fills Notes, mapping SQL NULL to an empty string, but it still leaves
        /// CreatedDate unset.
        /// </summary>
        public Invoice GetInvoiceByNumber(string invoiceNumber)
        {
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    string query = "SELECT * FROM Invoices WHERE InvoiceNumber = @invoiceNumber AND user_uuid = @user_uuid";
                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@invoiceNumber", invoiceNumber);
                cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return new Invoice
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    SaleId = Convert.ToInt32(reader["SaleId"]),
                                    InvoiceNumber = reader["InvoiceNumber"].ToString(),
                                    InvoiceDate = DateTime.Parse(reader["InvoiceDate"].ToString()),
                                    CustomerName = reader["CustomerName"].ToString(),
                                    CustomerPhone = reader["CustomerPhone"].ToString(),
                                    CustomerAddress = reader["CustomerAddress"].ToString(),
                                    TotalAmount = Convert.ToDecimal(reader["TotalAmount"]),
                                    DiscountAmount = Convert.ToDecimal(reader["DiscountAmount"]),
                                    TaxAmount = Convert.ToDecimal(reader["TaxAmount"]),
                                    NetAmount = Convert.ToDecimal(reader["NetAmount"]),
                                    PaymentMethod = reader["PaymentMethod"].ToString(),
                                    Status = reader["Status"].ToString(),
                                    Notes = reader["Notes"] != DBNull.Value ? reader["Notes"].ToString() : ""
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error fetching invoice: {ex.Message}");
            }
            // Reached only when the reader found no row; errors leave through the catch instead.
            return null;
        }

        /// <summary>
        /// Returns the current user's invoice linked to a sale, or null when there is none, mapped
        /// the same way as GetInvoiceByNumber. The query has no ORDER BY, so if one sale has
        /// several invoices, the server decides which row comes first.
        /// </summary>
        public Invoice GetInvoiceBySaleId(int saleId)
        {
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    string query = "SELECT * FROM Invoices WHERE SaleId = @saleId AND user_uuid = @user_uuid";
                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@saleId", saleId);
                cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return new Invoice
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    SaleId = Convert.ToInt32(reader["SaleId"]),
                                    InvoiceNumber = reader["InvoiceNumber"].ToString(),
                                    InvoiceDate = DateTime.Parse(reader["InvoiceDate"].ToString()),
                                    CustomerName = reader["CustomerName"].ToString(),
                                    CustomerPhone = reader["CustomerPhone"].ToString(),
                                    CustomerAddress = reader["CustomerAddress"].ToString(),
                                    TotalAmount = Convert.ToDecimal(reader["TotalAmount"]),
                                    DiscountAmount = Convert.ToDecimal(reader["DiscountAmount"]),
                                    TaxAmount = Convert.ToDecimal(reader["TaxAmount"]),
                                    NetAmount = Convert.ToDecimal(reader["NetAmount"]),
                                    PaymentMethod = reader["PaymentMethod"].ToString(),
                                    Status = reader["Status"].ToString(),
                                    Notes = reader["Notes"] != DBNull.Value ? reader["Notes"].ToString() : ""
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error fetching invoice by sale id: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Searches the current user's invoices by a substring of the customer name and of the
        /// phone, newest CreatedDate first; both conditions must hold. This is the only reader here
        /// that fills CreatedDate as well as Notes, and Notes comes from ToString, so NULL becomes
        /// an empty string.
        /// </summary>
        public List<Invoice> GetInvoicesByCustomer(string customerName, string customerPhone)
        {
            var invoices = new List<Invoice>();
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();
                    string query = @"SELECT * FROM Invoices
                                   WHERE user_uuid = @user_uuid
                                   AND (CustomerName LIKE @customerName OR @customerName = '')
                                   AND (CustomerPhone LIKE @customerPhone OR @customerPhone = '')
                                   ORDER BY CreatedDate DESC";
                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        // Each term is wrapped in % for a contains-match: a term of ab becomes
                        // %ab%. An empty or null term becomes %%, which LIKE matches against any
                        // non-NULL value, so that column is left unfiltered except for rows where
                        // it is NULL. Any % or _ in a term also acts as a wildcard.
                        cmd.Parameters.AddWithValue("@customerName", "%" + customerName + "%");
                        cmd.Parameters.AddWithValue("@customerPhone", "%" + customerPhone + "%");
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                invoices.Add(new Invoice
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    SaleId = Convert.ToInt32(reader["SaleId"]),
                                    InvoiceNumber = reader["InvoiceNumber"].ToString(),
                                    InvoiceDate = DateTime.Parse(reader["InvoiceDate"].ToString()),
                                    CustomerName = reader["CustomerName"].ToString(),
                                    CustomerPhone = reader["CustomerPhone"].ToString(),
                                    CustomerAddress = reader["CustomerAddress"].ToString(),
                                    TotalAmount = Convert.ToDecimal(reader["TotalAmount"]),
                                    DiscountAmount = Convert.ToDecimal(reader["DiscountAmount"]),
                                    TaxAmount = Convert.ToDecimal(reader["TaxAmount"]),
                                    NetAmount = Convert.ToDecimal(reader["NetAmount"]),
                                    PaymentMethod = reader["PaymentMethod"].ToString(),
                                    Status = reader["Status"].ToString(),
                                    CreatedDate = DateTime.Parse(reader["CreatedDate"].ToString()),
                                    Notes = reader["Notes"].ToString()
                                });
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error retrieving invoices for customer: {ex.Message}");
            }
            return invoices;
        }

        /// <summary>
        /// Returns one self-contained HTML document with inline CSS: a header, an info grid, one
        /// table row per sale item and a summary of the stored totals, which are not recomputed
        /// from the items. Text fields go through WebUtility.HtmlEncode, so characters such as &lt;
        /// and &amp; in names appear as text rather than markup. Numbers and dates are formatted
        /// straight into the text. A null PaymentMethod shows as Cash, but CreateInvoice stores
        /// null as an empty string, so invoices read back from the table show a blank method.
        /// </summary>
        public string GenerateInvoiceHTML(Invoice invoice, List<SaleItem> items)
        {
            // In this interpolated verbatim string, CSS braces are doubled as {{ and }} so they
            // come out as single braces, while single braces mark interpolation holes. Attribute
            // values use single quotes, so they need no escaping inside the @ string.
            string html = $@"
<!DOCTYPE html>
<html lang='ur-PK'>
<head>
    <meta charset='utf-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1.0'>
    <title>Invoice {WebUtility.HtmlEncode(invoice.InvoiceNumber ?? "")}</title>
    <style>
        * {{ margin: 0; padding: 0; box-sizing: border-box; }}
        body {{ 
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            background-color: #f5f5f5;
            padding: 20px;
        }}
        .container {{ 
            max-width: 900px;
            margin: 0 auto;
            background-color: white;
            border: 2px solid #1565C0;
            box-shadow: 0 4px 8px rgba(0,0,0,0.1);
        }}
        .header {{ 
            background: linear-gradient(135deg, #1565C0 0%, #0D47A1 100%);
            color: white;
            padding: 30px;
            text-align: center;
            border-bottom: 3px solid #0D47A1;
        }}
        .header h1 {{ 
            font-size: 28px;
            margin-bottom: 8px;
            letter-spacing: 1px;
        }}
        .header p {{ 
            font-size: 14px;
            opacity: 0.9;
            margin: 4px 0;
        }}
        .invoice-info {{ 
            display: grid;
            grid-template-columns: 1fr 1fr 1fr;
            gap: 20px;
            padding: 25px;
            background-color: #f9f9f9;
            border-bottom: 1px solid #e0e0e0;
        }}
        .info-section {{ 
            padding: 12px;
        }}
        .info-section label {{ 
            font-weight: bold;
            color: #1565C0;
            font-size: 13px;
            display: block;
            margin-bottom: 4px;
        }}
        .info-section span {{ 
            color: #333;
            font-size: 14px;
            display: block;
            margin-bottom: 12px;
            padding-left: 8px;
        }}
        .section-title {{
            font-weight: bold;
            color: #1565C0;
            font-size: 15px;
            padding: 12px 25px 8px 25px;
            margin-top: 15px;
            border-bottom: 2px solid #e0e0e0;
        }}
        table {{ 
            width: 100%;
            border-collapse: collapse;
            margin: 0;
            padding: 0;
        }}
        th {{ 
            background-color: #1565C0;
            color: white;
            padding: 14px;
            text-align: left;
            font-weight: bold;
            font-size: 13px;
            border-bottom: 2px solid #0D47A1;
        }}
        td {{ 
            padding: 12px 14px;
            border-bottom: 1px solid #e0e0e0;
            font-size: 13px;
        }}
        tr:nth-child(even) {{ background-color: #f9f9f9; }}
        .summary {{ 
            padding: 20px 25px;
            background-color: #E8F5E9;
            border-top: 2px solid #2E7D32;
        }}
        .summary-row {{
            display: grid;
            grid-template-columns: 2fr 1fr;
            gap: 15px;
            margin-bottom: 10px;
            align-items: center;
        }}
        .summary-row label {{
            font-weight: bold;
            color: #1B5E20;
            text-align: right;
            font-size: 13px;
        }}
        .summary-row .amount {{
            text-align: right;
            font-weight: bold;
            color: #2E7D32;
            font-size: 14px;
        }}
        .total-row {{
            display: grid;
            grid-template-columns: 2fr 1fr;
            gap: 15px;
            padding-top: 12px;
            border-top: 2px solid #2E7D32;
            margin-top: 12px;
            font-size: 16px;
            font-weight: bold;
            color: #1B5E20;
        }}
        .total-row .amount {{
            text-align: right;
            font-size: 18px;
        }}
        .footer {{ 
            text-align: center;
            padding: 20px 25px;
            background-color: #f9f9f9;
            border-top: 1px solid #e0e0e0;
        }}
        .thank-you {{
            font-size: 14px;
            color: #333;
            margin-bottom: 12px;
        }}
        .developer-footer {{
            border-top: 2px solid #1565C0;
            margin-top: 12px;
            padding-top: 12px;
        }}
        .developer-footer .developer-name {{
            font-weight: bold;
            font-size: 14px;
            color: #0D47A1;
            letter-spacing: 1px;
        }}
        .developer-footer .company-info {{
            font-size: 12px;
            color: #666;
            margin-top: 4px;
        }}
        .print-footer {{
            text-align: center;
            padding: 12px;
            font-size: 11px;
            color: #999;
            background-color: white;
        }}
    </style>
</head>
<body>
    <div class='container'>
        <div class='header'>
            <h1>🧾 PHARMACY INVOICE</h1>
            <p>داروخانہ انوائس</p>
                <p style='margin-top: 12px;'>Quavefen POS</p>
        </div>
        <div class='invoice-info'>
            <div class='info-section'>
                <label>Invoice Number / انوائس نمبر</label>
                <span>{WebUtility.HtmlEncode(invoice.InvoiceNumber ?? "")}</span>
                <label>Date & Time / تاریخ وقت</label>
                <span>{invoice.InvoiceDate:dd/MM/yyyy HH:mm}</span>
            </div>
            <div class='info-section'>
                <label>Customer / صارف</label>
                <span>{WebUtility.HtmlEncode(invoice.CustomerName ?? "")}</span>
                <label>Phone / فون</label>
                <span>{WebUtility.HtmlEncode(invoice.CustomerPhone ?? "")}</span>
            </div>
            <div class='info-section'>
                <label>Payment Method / ادائیگی کا طریقہ</label>
                <span>{WebUtility.HtmlEncode(invoice.PaymentMethod ?? "Cash")}</span>
                <label>Status / حالت</label>
                <span>{WebUtility.HtmlEncode(invoice.Status ?? "Paid")}</span>
            </div>
        </div>

        <div class='section-title'>📦 Items / اشیاء</div>
        <table>
            <tr>
                <th>Item Name / نام</th>
                <th>Batch #</th>
                <th>Qty / مقدار</th>
                <th>Unit Price / قیمت</th>
                <th>Total / کل</th>
                <th>Expiry / ختم</th>
            </tr>";

            // Each item adds one row by string concatenation. An empty list leaves the table with
            // only its header row, and a null list throws as the loop starts, outside any try
            // block.
            foreach (var item in items)
            {
                // Money uses F2, fixed at two decimals, so 12.5 shows as Rs. 12.50 with the
                // current culture's decimal separator; Quantity is printed as is and ExpiryDate as
                // day/month/year.
                html += $@"
            <tr>
                <td>{WebUtility.HtmlEncode(item.ProductName ?? "")}</td>
                <td>{WebUtility.HtmlEncode(item.BatchNumber ?? "")}</td>
                <td style='text-align: center;'>{item.Quantity}</td>
                <td style='text-align: right;'>Rs. {item.UnitPrice:F2}</td>
                <td style='text-align: right;'><strong>Rs. {item.TotalPrice:F2}</strong></td>
                <td>{item.ExpiryDate:dd/MM/yyyy}</td>
            </tr>";
            }

            // Closes the items table opened in the first block, so this must be appended after the
            // item loop; the summary and footer follow, with amounts also in F2.
            html += $@"
        </table>

        <div class='summary'>
            <div class='summary-row'>
                <label>Total Amount / کل رقم:</label>
                <span class='amount'>Rs. {invoice.TotalAmount:F2}</span>
            </div>
            <div class='summary-row'>
                <label>Discount / ڈسکاؤنٹ:</label>
                <span class='amount'>Rs. {invoice.DiscountAmount:F2}</span>
            </div>
            <div class='summary-row'>
                <label>Tax / ٹیکس:</label>
                <span class='amount'>Rs. {invoice.TaxAmount:F2}</span>
            </div>
            <div class='total-row'>
                <label>NET AMOUNT / خالص رقم:</label>
                <span class='amount'>Rs. {invoice.NetAmount:F2}</span>
            </div>
        </div>

        <div class='footer'>
            <div class='thank-you'>
                <p>Thank you for your purchase! / آپ کی خریداری کے لیے شکریہ!</p>
                <p style='font-size: 12px; margin-top: 6px;'>Please keep this receipt safe / براہ کرم رسید محفوظ رکھیں</p>
            </div>
            <div class='developer-footer'>
                <div class='developer-name'>*** DEVELOPED BY QUAVEFEN SOLUTIONS ***</div>
                <div class='company-info'>Quavefen POS</div>
            </div>
        </div>
    </div>

    <div class='print-footer'>
        <p>This is a computer-generated invoice. Authorized by Quavefen Solutions.</p>
    </div>
</body>
</html>";

            return html;
        }
    }
}
