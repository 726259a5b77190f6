/*
 * Turns text into GDI+ bitmaps and builds the identifier strings that get encoded. GenerateBarcode
 * cleans its input with SanitizeBarcodeData and sends ten-digit numbers to a hand-drawn renderer.
 * Other text goes to a ZXing Code 128 writer with a drawn label, and GenerateFallbackBarcode takes
 * over when that path throws. The invoice and Code39 routines chain ZXing output through
 * AddBorder, ScaleNearestNeighbor and ConvertToMonochrome, disposing each intermediate bitmap once
 * the next one is built. Every method is static and keeps no shared state, and the caller owns
 * each returned bitmap. Failures are rethrown as Exception with a prefix naming the failed step.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace OBRENEX.Services
{
    public class BarcodeService
    {
        /// <summary>
        /// Keeps printable ASCII, maps other whitespace to a space and every other character to
        /// 'X'; null or blank input yields string.Empty, which GenerateBarcode then rejects.
        /// </summary>
        private static string SanitizeBarcodeData(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
                return string.Empty;

            var sb = new StringBuilder(data.Length);
            foreach (var ch in data)
            {
                // Printable ASCII from space to tilde, plus CR, LF and tab, passes through
                // unchanged.
                if ((ch >= 32 && ch <= 126) || ch == '\n' || ch == '\r' || ch == '\t')
                {
                    sb.Append(ch);
                    continue;
                }

                // Non-ASCII whitespace such as a non-breaking space becomes a plain space.
                if (char.IsWhiteSpace(ch))
                {
                    sb.Append(' ');
                    continue;
                }

                // Any remaining character, such as 'é' or a control character, becomes 'X', so
                // "Aé" turns into "AX".
                sb.Append('X');
            }

            // Trimming removes spaces left at either end by the mapping above; an all-blank result
            // is replaced with "000000".
            var cleaned = sb.ToString().Trim();
            return string.IsNullOrWhiteSpace(cleaned) ? "000000" : cleaned;
        }

        /// <summary>
        /// Draws guard bars, one bar per character and the raw text underneath, at a minimum size
        /// of 420x120; with width 300 and height 120 the canvas is 420x120 and the bars are 86 px
        /// tall.
        /// </summary>
        private static Bitmap GenerateFallbackBarcode(string data, int width, int height)
        {
            int bitmapWidth = Math.Max(width, 420);
            int bitmapHeight = Math.Max(height, 120);
            var bitmap = new Bitmap(bitmapWidth, bitmapHeight);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.White);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            int barcodeLeft = 12;
            int barcodeTop = 4;
            int barcodeHeight = bitmapHeight - 34;
            int x = barcodeLeft;

            // Start guard (thick, thin, thick)
            int totalLogicalUnits = Math.Max(1, data.Length) + 4;
            int availableWidth = bitmapWidth - (barcodeLeft * 2);
            // Example: 10 characters give 14 logical units, and a 396 px usable width gives a
            // unitWidth of 28.
            int unitWidth = Math.Max(4, availableWidth / totalLogicalUnits);

            // Each guard is black 3 px, white 2 px, black 3 px; the x steps of 5 and 4 leave 2 px
            // white gaps between the black bars.
            DrawBar(graphics, x, barcodeTop, 3, barcodeHeight, true);
            x += 5;
            DrawBar(graphics, x, barcodeTop, 2, barcodeHeight, false);
            x += 4;
            DrawBar(graphics, x, barcodeTop, 3, barcodeHeight, true);
            x += 5;

            // Deterministic alternating bar pattern, one bar per character.
            for (int index = 0; index < data.Length; index++)
            {
                // With unitWidth 28 this is 14, so each bar is drawn 16 px wide and x advances 17,
                // leaving a 1 px gap.
                int barWidth = Math.Max(2, unitWidth / 2);
                // Odd-indexed bars are filled white on a white background, so only even-indexed
                // characters leave a visible black bar.
                bool wide = index % 2 == 0;

                DrawBar(graphics, x, barcodeTop, barWidth + 2, barcodeHeight, wide);
                x += barWidth + 3;

                // Bars stop once x passes the right margin, so long data is cut short in the bars
                // while the label below still prints the full text.
                if (x > bitmapWidth - barcodeLeft)
                    break;
            }

            // Stop guard
            DrawBar(graphics, x, barcodeTop, 3, barcodeHeight, true);
            x += 5;
            DrawBar(graphics, x, barcodeTop, 2, barcodeHeight, false);
            x += 4;
            DrawBar(graphics, x, barcodeTop, 3, barcodeHeight, true);

            using var font = new Font("Arial", 11, FontStyle.Regular, GraphicsUnit.Pixel);
            var label = data;
            var textSize = graphics.MeasureString(label, font);
            // The label sits 24 px above the bottom edge, just below the bar area, which ends 30
            // px above the bottom.
            graphics.DrawString(label, font, Brushes.Black, (bitmapWidth - textSize.Width) / 2f, bitmapHeight - 24);

            return bitmap;
        }

        /// <summary>
        /// A new brush is created and disposed on every call; a white bar only matters where it
        /// overwrites black drawn earlier.
        /// </summary>
        private static void DrawBar(Graphics g, int x, int y, int width, int height, bool isBlack)
        {
            using var brush = new SolidBrush(isBlack ? Color.Black : Color.White);
            g.FillRectangle(brush, x, y, width, height);
        }

        /// <summary>
        /// Draws a start guard, five alternating segments per digit and a stop guard, with the
        /// digits printed below; the minimum canvas is 720x120.
        /// </summary>
        private static Bitmap GenerateNumericBarcode(string data, int width, int height)
        {
            int bitmapWidth = Math.Max(width, 720);
            int bitmapHeight = Math.Max(height, 120);
            var bitmap = new Bitmap(bitmapWidth, bitmapHeight);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.White);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            int leftQuiet = 18;
            int topQuiet = 24;
            int usableWidth = bitmapWidth - (leftQuiet * 2);
            // Height 120 leaves 120 - 48 - 32 = 40 px of bar height.
            int barHeight = bitmapHeight - (topQuiet * 2) - 32;

            // Normalize to exactly 10 numeric characters to keep the label compact.
            string normalized = data.PadLeft(10, '0');
            // Longer input keeps its last 10 characters. GenerateBarcode only passes exactly 10
            // digits, so the padding and this trim change nothing on that path.
            if (normalized.Length > 10)
                normalized = normalized.Substring(normalized.Length - 10);

            int x = leftQuiet;
            // With a 720 px canvas, usableWidth is 684, so unitWidth = 684 / 160 = 4 px, which is
            // the gap after each segment.
            int unitWidth = Math.Max(1, usableWidth / (normalized.Length * 16));

            // Start guard.
            DrawBar(graphics, x, topQuiet, 5, barHeight, true);
            x += 5 + unitWidth;

            for (int i = 0; i < normalized.Length; i++)
            {
                // Sanitized input holds only ASCII, so a character that passed char.IsDigit gives
                // a value from 0 to 9 here.
                int digit = normalized[i] - '0';

                // Deterministic widths per digit.
                int[] digitPattern = { 4, 2, 5, 2, 4 };
                // With usableWidth 684 this is max(2, 684 / 240) = 2.
                int digitUnit = Math.Max(2, usableWidth / (normalized.Length * 24));

                for (int p = 0; p < digitPattern.Length; p++)
                {
                    // For digit 0 with digitUnit 2 the five segments are 2, 3, 4, 2 and 3 px;
                    // together with the 4 px gaps, one digit spans 34 to 36 px.
                    int segmentWidth = Math.Max(2, digitUnit + ((digit + p) % 3));
                    // Even positions are black and odd positions are white, so each digit shows
                    // three black bars separated by spacing.
                    bool black = p % 2 == 0;
                    DrawBar(graphics, x, topQuiet, segmentWidth, barHeight, black);
                    x += segmentWidth + unitWidth;
                }
            }

            // Stop guard.
            DrawBar(graphics, x, topQuiet, 5, barHeight, true);

            using var font = new Font("Arial", 13, FontStyle.Regular, GraphicsUnit.Pixel);
            var label = normalized;
            var textSize = graphics.MeasureString(label, font);
            // The normalized digits are centered 28 px above the bottom edge.
            graphics.DrawString(label, font, Brushes.Black, (bitmapWidth - textSize.Width) / 2f, bitmapHeight - 28);

            return bitmap;
        }

        /// <summary>
        /// Sanitizes the input and picks a renderer. Ten ASCII digits use GenerateNumericBarcode,
        /// and other text uses ZXing Code 128 plus a drawn label. If anything in the ZXing block
        /// throws, GenerateFallbackBarcode is used instead.
        /// </summary>
        public static Bitmap GenerateBarcode(string data, int width = 300, int height = 120)
        {
            try
            {
                var safeData = SanitizeBarcodeData(data);
                if (string.IsNullOrWhiteSpace(safeData))
                    throw new InvalidOperationException("Barcode data is empty after sanitization.");

                // After sanitization, char.IsDigit can only match '0' to '9'.
                var isNumeric = safeData.All(char.IsDigit);

                // Ten-digit numeric data uses the built-in numeric renderer.
                if (isNumeric && safeData.Length == 10)
                {
                    return GenerateNumericBarcode(safeData, width, height);
                }

                try
                {
                    // The ZXing size is at least 700x160 whatever the caller asked for.
                    // PureBarcode leaves the text out of the ZXing image, and the label is drawn
                    // below instead.
                    var writer = new ZXing.BarcodeWriter<Bitmap>
                    {
                        Format = ZXing.BarcodeFormat.CODE_128,
                        Renderer = new ZXing.Windows.Compatibility.BitmapRenderer(),
                        Options = new ZXing.Common.EncodingOptions
                        {
                            Width = Math.Max(width, 700),
                            Height = Math.Max(height, 160),
                            Margin = 8,
                            PureBarcode = true
                        }
                    };

                    var zxingBitmap = writer.Write(safeData);
                    // Graphics.FromImage cannot open indexed pixel formats, and both the label
                    // measurement and the final copy need a Graphics, so other formats are redrawn
                    // into 24bpp first.
                    if (zxingBitmap.PixelFormat != PixelFormat.Format24bppRgb && zxingBitmap.PixelFormat != PixelFormat.Format32bppRgb)
                    {
                        var converted = new Bitmap(zxingBitmap.Width, zxingBitmap.Height, PixelFormat.Format24bppRgb);
                        using (var g = Graphics.FromImage(converted))
                        {
                            g.Clear(Color.White);
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                            g.DrawImageUnscaled(zxingBitmap, 0, 0);
                        }
                        zxingBitmap.Dispose();
                        zxingBitmap = converted;
                    }

                    const int labelGapPx = 6;
                    // The font size comes from the requested width, not the bitmap width: width
                    // 300 gives 15 px, and width 100 gives the 10 px minimum.
                    int fontSize = Math.Max(10, width / 20);
                    using var textFont = new Font("Arial", fontSize, FontStyle.Regular, GraphicsUnit.Pixel);

                    SizeF measured;
                    using (var tmpGraphics = Graphics.FromImage(zxingBitmap))
                    {
                        measured = tmpGraphics.MeasureString(safeData, textFont);
                    }

                    // The canvas height is the barcode height plus the measured text height plus
                    // the 6 px gap.
                    var totalHeight = zxingBitmap.Height + (int)measured.Height + labelGapPx;

                    // Scale width so it meets at least the desired minimum width
                    int desiredWidth = Math.Max(width, zxingBitmap.Width);
                    // Only an integer factor is used. Because the ZXing image is at least 700 px
                    // wide, default widths keep scale 1; width 2000 against a 700 px image gives
                    // scale 2.
                    int scale = 1;
                    if (desiredWidth > zxingBitmap.Width)
                        scale = Math.Max(1, desiredWidth / zxingBitmap.Width);

                    var scaledWidth = zxingBitmap.Width * scale;
                    var scaledHeight = zxingBitmap.Height * scale;

                    var finalBitmap = new Bitmap(Math.Max(desiredWidth, scaledWidth), totalHeight, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(finalBitmap))
                    {
                        g.Clear(Color.White);
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;

                        // Centers the barcode horizontally; in the example above the 1400 px
                        // scaled barcode sits at offset 300 in a 2000 px canvas.
                        int offsetX = Math.Max(0, (finalBitmap.Width - scaledWidth) / 2);
                        if (scale == 1)
                        {
                            g.DrawImageUnscaled(zxingBitmap, offsetX, 0);
                        }
                        else
                        {
                            g.DrawImage(zxingBitmap, offsetX, 0, scaledWidth, scaledHeight);
                        }

                        // Draw centered text below barcode
                        float textX = (finalBitmap.Width - measured.Width) / 2f;
                        // The text starts half the label gap, 3 px, below the barcode.
                        float textY = scaledHeight + (labelGapPx / 2f);
                        using var textBrush = new SolidBrush(Color.Black);
                        g.DrawString(safeData, textFont, textBrush, textX, textY);
                    }

                    // The ZXing bitmap, or its converted copy, is only an intermediate; the caller
                    // owns finalBitmap.
                    zxingBitmap.Dispose();
                    return finalBitmap;
                }
                catch (Exception)
                {
                    // Fall back to the built-in renderer when ZXing cannot encode the data.
                    return GenerateFallbackBarcode(safeData, width, height);
                }
            }
            catch (Exception ex)
            {
                // Since the inner catch absorbs ZXing failures, this mostly wraps the empty-data
                // error and failures from the numeric or fallback renderers, keeping the original
                // as the inner exception.
                throw new Exception("Error generating barcode: " + ex.Message, ex);
            }
        }

        public static Bitmap GenerateQRCode(string data, int width = 300, int height = 300)
        {
            try
            {
                // Uses a one-module quiet zone and UTF-8 text encoding with no ECI header, at
                // exactly the requested size.
                var QrCodeEncodingOptions = new ZXing.QrCode.QrCodeEncodingOptions
                {
                    DisableECI = true,
                    CharacterSet = "UTF-8",
                    Width = width,
                    Height = height,
                    Margin = 1
                };

                var writer = new ZXing.BarcodeWriter<Bitmap>
                {
                    Format = ZXing.BarcodeFormat.QR_CODE,
                    Renderer = new ZXing.Windows.Compatibility.BitmapRenderer(),
                    Options = QrCodeEncodingOptions
                };

                // The data is not sanitized here, so the text is encoded exactly as given.
                return writer.Write(data);
            }
            catch (Exception ex)
            {
                throw new Exception("Error generating QR code: " + ex.Message);
            }
        }

        /// <summary>
        /// Renders at the default 300x120 request and always writes PNG data, whatever extension
        /// filePath has.
        /// </summary>
        public static void SaveBarcodeImage(string data, string filePath)
        {
            try
            {
                var bitmap = GenerateBarcode(data);
                bitmap.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);
            }
            catch (Exception ex)
            {
                throw new Exception("Error saving barcode: " + ex.Message);
            }
        }

        public static void SaveQRCodeImage(string data, string filePath)
        {
            try
            {
                var bitmap = GenerateQRCode(data);
                bitmap.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);
            }
            catch (Exception ex)
            {
                throw new Exception("Error saving QR code: " + ex.Message);
            }
        }

        // Build a product barcode from the product id and batch number.
        public static string GenerateProductBarcode(int ProductId, string batchNumber)
        {
            // Example: product id 42 and batch "B7" give "MED000042-B7".
            return $"MED{ProductId:D6}-{batchNumber}";
        }

        // Build the invoice identifier encoded for POS scanning.
        public static string GenerateInvoiceBarcode(string invoiceNumber)
        {
            // Null or blank input gives an empty string, not an exception.
            if (string.IsNullOrWhiteSpace(invoiceNumber))
                return string.Empty;

            // Only letters and digits are kept, so "INV-0012/A" becomes "ORDINV0012A".
            var cleaned = new string(invoiceNumber.Where(char.IsLetterOrDigit).ToArray());
            if (string.IsNullOrWhiteSpace(cleaned))
                return string.Empty;

            // Prefix the letters and digits of the invoice number.
            return $"ORD{cleaned}";
        }

        // Generate a barcode image for sale invoices and thermal printers.
        public static Bitmap? GenerateInvoiceBarcodeImage(string invoiceNumber)
        {
            // An invoice number made only of punctuation, such as "--", becomes an empty
            // identifier, and the combined method then returns null.
            if (string.IsNullOrWhiteSpace(invoiceNumber))
                return null;

            try
            {
                return GenerateInvoiceBarcodeCombinedImage(GenerateInvoiceBarcode(invoiceNumber));
            }
            catch (Exception ex)
            {
                // The message includes the raw invoice number, and the original exception is kept
                // as the inner exception.
                throw new Exception($"Invoice barcode generation failed for '{invoiceNumber}': {ex.Message}", ex);
            }
        }

        // Produce a combined image containing a linear barcode on the left and a QR to the right,
        // placed on a fixed 520x120 label canvas.
        public static Bitmap? GenerateInvoiceBarcodeCombinedImage(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
                return null;

            try
            {
                // Use Code39 for the linear barcode
                var writer = new ZXing.BarcodeWriter<Bitmap>
                {
                    Format = ZXing.BarcodeFormat.CODE_39,
                    Renderer = new ZXing.Windows.Compatibility.BitmapRenderer(),
                    Options = new ZXing.Common.EncodingOptions
                    {
                        // Wider pixels for crisp scanning on low-dpi printers
                        Width = 1000,
                        Height = 260,
                        Margin = 12,
                        PureBarcode = true
                    }
                };

                // If ZXing returns the requested 1000x260, that size drives the numbers traced
                // below.
                var barcodeBitmap = writer.Write(data);
                // Only 24bpp passes through unchanged here, so 32bpp output is converted as well.
                if (barcodeBitmap.PixelFormat != PixelFormat.Format24bppRgb)
                {
                    var converted = new Bitmap(barcodeBitmap.Width, barcodeBitmap.Height, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(converted))
                    {
                        g.Clear(Color.White);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        g.DrawImageUnscaled(barcodeBitmap, 0, 0);
                    }
                    barcodeBitmap.Dispose();
                    barcodeBitmap = converted;
                }

                // Add quiet-zone padding around barcode and QR so scanning apps have clear boundaries
                Bitmap paddedBarcode = AddBorder(barcodeBitmap, 48);
                // AddBorder has already copied the pixels, so the unpadded bitmap can be released.
                barcodeBitmap.Dispose();

                // Generate the QR image.
                var qrBitmap = GenerateQRCode(data, 260, 260);
                // The QR image gets the same 24bpp normalization as the barcode.
                if (qrBitmap.PixelFormat != PixelFormat.Format24bppRgb)
                {
                    var convertedQr = new Bitmap(qrBitmap.Width, qrBitmap.Height, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(convertedQr))
                    {
                        g.Clear(Color.White);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        g.DrawImageUnscaled(qrBitmap, 0, 0);
                    }
                    qrBitmap.Dispose();
                    qrBitmap = convertedQr;
                }

                // A 260x260 QR with a 16 px border becomes 292x292.
                Bitmap paddedQr = AddBorder(qrBitmap, 16);
                qrBitmap.Dispose();

                // Combine barcode (left) and QR (right) 
                int gap = 36;

                // The content easily exceeds the 520x120 canvas; the barcode alone is over 1000 px
                // wide with its border. It is scaled down below, keeping its proportions, to fit
                // the canvas.
                int combinedWidth = paddedBarcode.Width + gap + paddedQr.Width;
                // Example: a 1096x356 padded barcode and a 292x292 QR give a 1424x416 combined
                // image.
                int combinedHeight = Math.Max(paddedBarcode.Height, paddedQr.Height) + 60; // extra for label

                var combined = new Bitmap(combinedWidth, combinedHeight, PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(combined))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

                    // Draw barcode on left (vertically centered), QR on right (vertically centered)
                    int barcodeTop = (combinedHeight - paddedBarcode.Height - 28) / 2;
                    // The extra 28 px shifts both images upward. In the example the barcode top is
                    // (416 - 356 - 28) / 2 = 16 and the QR top is 48.
                    int qrTop = (combinedHeight - paddedQr.Height - 28) / 2;
                    g.DrawImageUnscaled(paddedBarcode, 0, barcodeTop);
                    g.DrawImageUnscaled(paddedQr, paddedBarcode.Width + gap, qrTop);

                    // Draw the invoice identifier below images
                    using var font = new Font("Arial", 14, FontStyle.Bold, GraphicsUnit.Pixel);
                    var label = data;
                    var textSize = g.MeasureString(label, font);
                    float textX = (combinedWidth - textSize.Width) / 2f;
                    // The label starts 8 px below the taller image, at y = 364 in the example.
                    float textY = Math.Max(paddedBarcode.Height, paddedQr.Height) + 8;
                    g.DrawString(label, font, Brushes.Black, textX, textY);
                }

                // Both padded images were copied into combined, so they are released here.
                paddedBarcode.Dispose();
                paddedQr.Dispose();

                // Place the combined image on a fixed 520x120 canvas.
                int targetWidth = 520;
                int targetHeight = 120;
                var canvas = new Bitmap(targetWidth, targetHeight, PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(canvas))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

                    // The factor is capped at 1, so small content is never enlarged. In the
                    // example min(520/1424, 120/416) is about 0.288.
                    float fit = Math.Min(1f, Math.Min((float)targetWidth / combined.Width, (float)targetHeight / combined.Height));
                    int drawWidth = Math.Max(1, (int)(combined.Width * fit));
                    int drawHeight = Math.Max(1, (int)(combined.Height * fit));
                    // In the example the drawn size is about 410x120, which centers at an x offset
                    // of about 55.
                    int offsetX = Math.Max(0, (targetWidth - drawWidth) / 2);
                    int offsetY = Math.Max(0, (targetHeight - drawHeight) / 2);
                    // Shrunk to fit the canvas while keeping its proportions, so nothing is
                    // cropped.
                    g.DrawImage(combined, offsetX, offsetY, drawWidth, drawHeight);
                }

                // Only the 520x120 canvas leaves this method.
                combined.Dispose();

                // Try to hint a 203 DPI resolution for printer mapping
                try { canvas.SetResolution(203f, 203f); } catch { }

                // SetResolution only changes the DPI metadata; if it fails the error is ignored,
                // and the pixels are the same either way.
                return canvas;
            }
            catch (Exception ex)
            {
                throw new Exception($"Combined invoice barcode generation failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Generate a Code39 compatible barcode image optimized for thermal label printers.
        /// Target visible size: width = [baseWidth], height = [baseHeight] (mm estimated by caller conversions).
        /// The returned bitmap is high-resolution, black-on-white and intended to be scaled by caller for printing.
        /// </summary>
        public static Bitmap? GenerateCode39BarcodeImage(string data, int baseWidth = 1400, int baseHeight = 360)
        {
            // Blank data returns null, not an exception.
            if (string.IsNullOrWhiteSpace(data))
                return null;

            try
            {
                // Requests at least 700x120 from ZXing; the defaults ask for 1400x360 with a 10 px
                // margin.
                var writer = new ZXing.BarcodeWriter<Bitmap>
                {
                    Format = ZXing.BarcodeFormat.CODE_39,
                    Renderer = new ZXing.Windows.Compatibility.BitmapRenderer(),
                    Options = new ZXing.Common.EncodingOptions
                    {
                        Width = Math.Max(700, baseWidth),
                        Height = Math.Max(120, baseHeight),
                        Margin = 10,
                        PureBarcode = true
                    }
                };

                var barcodeBitmap = writer.Write(data);
                // 24bpp and 32bpp RGB output pass through unchanged; other formats are redrawn
                // into 24bpp.
                if (barcodeBitmap.PixelFormat != PixelFormat.Format24bppRgb && barcodeBitmap.PixelFormat != PixelFormat.Format32bppRgb)
                {
                    var converted = new Bitmap(barcodeBitmap.Width, barcodeBitmap.Height, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(converted))
                    {
                        g.Clear(Color.White);
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        g.DrawImageUnscaled(barcodeBitmap, 0, 0);
                    }
                    barcodeBitmap.Dispose();
                    barcodeBitmap = converted;
                }

                // With a 1400x360 ZXing image the padded result is 1496x456.
                var padded = AddBorder(barcodeBitmap, 48);
                barcodeBitmap.Dispose();

                // Scale deterministically to stretch the barcode horizontally by 6x while
                // preserving identical bar/space proportions (no interpolation).
                var scaled = ScaleNearestNeighbor(padded, 6.0, 1.6);
                // The 6x and 1.6x factors turn the 1496x456 example into 8976x730.
                padded.Dispose();

                // A threshold of 240 turns any pixel with luma below 240, including light-gray
                // edges, into black; only near-white stays white.
                var final = ConvertToMonochrome(scaled, 240);
                scaled.Dispose();

                // Hint 203 DPI for thermal printers
                try { final.SetResolution(203f, 203f); } catch { }

                // The result is a 1bpp indexed bitmap, which Graphics.FromImage cannot draw onto,
                // so callers can only read or scale it.
                return final;
            }
            catch (Exception ex)
            {
                // Null data never reaches here because it returns null earlier; any ZXing or GDI+
                // failure is wrapped with the original as the inner exception.
                throw new Exception($"Code39 barcode generation failed: {ex.Message}", ex);
            }
        }

        // Small helper to add an outer white border so scanning doesn't clip at edges.
        private static Bitmap AddBorder(Bitmap src, int borderPx)
        {
            // Null gives null. The result is always a new 24bpp bitmap, and src still belongs to
            // the caller, who disposes it.
            if (src == null) return null;
            // Example: a 260x260 source with borderPx 16 becomes 292x292.
            int newW = src.Width + borderPx * 2;
            int newH = src.Height + borderPx * 2;
            var dst = new Bitmap(newW, newH, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(dst))
            {
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;

                // The source is copied at its own size, offset by the border, so the border stays
                // white on all four sides.
                g.DrawImageUnscaled(src, borderPx, borderPx);
            }
            return dst;
        }

        // Scale with nearest-neighbor sampling so bars keep hard edges.
        private static Bitmap ScaleNearestNeighbor(Bitmap src, double scaleX, double scaleY)
        {
            // Null gives null, and the caller keeps ownership of src.
            if (src == null) return null;
            // The negated comparison also catches NaN, so zero, negative or NaN factors fall back
            // to 1.0.
            if (!(scaleX > 0)) scaleX = 1.0;
            if (!(scaleY > 0)) scaleY = 1.0;

            // Sizes are rounded and never below 1, so 456 * 1.6 = 729.6 becomes 730.
            int newW = Math.Max(1, (int)Math.Round(src.Width * scaleX));
            int newH = Math.Max(1, (int)Math.Round(src.Height * scaleY));
            var dst = new Bitmap(newW, newH, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(dst))
            {
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;

                g.DrawImage(src, 0, 0, newW, newH);
            }
            return dst;
        }

        /// <summary>
        /// Locks both bitmaps and performs pixel-wise grayscale conversion + threshold writing 0/1 into a 1bpp indexed bitmap.
        /// This keeps the same dimensions (width/height unchanged).
        /// </summary>
        private static Bitmap ConvertToMonochrome(Bitmap src, byte threshold = 128)
        {
            // Null gives null. src is only read; the caller disposes it.
            if (src == null) return null;
            int width = src.Width;
            int height = src.Height;

            var dst = new Bitmap(width, height, PixelFormat.Format1bppIndexed);
            try
            {
                // Ensure predictable palette (index 0 = white, index 1 = black)
                var pal = dst.Palette;
                // Palette returns a copy, so the edited palette must be assigned back for index 0
                // to mean white and index 1 to mean black.
                if (pal.Entries.Length >= 2)
                {
                    pal.Entries[0] = Color.White;
                    pal.Entries[1] = Color.Black;
                    dst.Palette = pal;
                }
            }
            catch { }

            // Lock source bits to access pixel data quickly
            var srcData = src.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            // src is locked as 24bpp whatever its stored format, so GDI+ hands over BGR triples
            // for the loop below.
            var dstData = dst.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);

            try
            {
                // A stride can exceed the pixel bytes of a row because rows are padded, so every
                // row offset is computed from the stride.
                int srcStride = srcData.Stride;
                int dstStride = dstData.Stride;

                int srcBytes = srcStride * height;
                int dstBytes = dstStride * height;

                var srcBuf = new byte[srcBytes];
                // The new buffer is all zeros, which is palette index 0 (white); only dark pixels
                // get a bit set.
                var dstBuf = new byte[dstBytes];

                // Copy source bitmap data into managed buffer
                System.Runtime.InteropServices.Marshal.Copy(srcData.Scan0, srcBuf, 0, srcBytes);

                // For 1bpp, the width field in PixelFormat.Format1bppIndexed refers to pixels, but rows are padded to byte boundaries.
                for (int y = 0; y < height; ++y)
                {
                    // Each row starts stride bytes after the previous one, so padding bytes are
                    // never read as pixels.
                    int srcRow = y * srcStride;
                    int dstRow = y * dstStride;

                    for (int x = 0; x < width; ++x)
                    {
                        // Read pixel (BGR order in memory for Format24bppRgb) and compute luma
                        int srcIndex = srcRow + x * 3;
                        int b = srcBuf[srcIndex + 0];
                        int g = srcBuf[srcIndex + 1];
                        int r = srcBuf[srcIndex + 2];

                        // Standard luminance formula
                        int luma = (r * 299 + g * 587 + b * 114) / 1000;

                        // Set bit if luminance is below threshold -> black (1)
                        if (luma < threshold)
                        {
                            // Example: x = 10 lands in byte 1 of the row with mask 0x80 >> 2 =
                            // 0x20.
                            int byteIndex = dstRow + (x >> 3); // x / 8
                            dstBuf[byteIndex] |= (byte)(0x80 >> (x & 7)); // MSB first
                        }
                    }
                }

                // Copy back managed buffer to destination bitmap
                System.Runtime.InteropServices.Marshal.Copy(dstBuf, 0, dstData.Scan0, dstBytes);
            }
            finally
            {
                // Unlocking in finally releases both bitmaps even if the copy throws.
                src.UnlockBits(srcData);
                dst.UnlockBits(dstData);
            }

            // The result keeps the source's width and height.
            return dst;
        }

        public static string GenerateSaleBarcode(int saleId, string date)
        {
            // saleId 123 becomes "SALE-00000123-" followed by the date text unchanged.
            return $"SALE-{saleId:D8}-{date}";
        }
    }
}
