/*
 * Turns a product image string, either a data URI with a base64 payload or an absolute file path,
 * into a frozen BitmapImage for binding. Any empty, missing or undecodable input yields null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using OBRENEX.Helpers;

namespace OBRENEX.Converters
{
    public class ProductImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var path = value as string;
            if (string.IsNullOrWhiteSpace(path))
                return null;

            try
            {
                if (ProductImageHelper.IsDataUri(path))
                {
                    // Everything after the first comma is treated as base64, and the media type
                    // before it is ignored.
                    var commaIndex = path.IndexOf(',');
                    if (commaIndex < 0)
                        return null;

                    var base64 = path.Substring(commaIndex + 1);
                    var bytes = System.Convert.FromBase64String(base64);

                    using var memoryStream = new MemoryStream(bytes);

                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the image during EndInit, so the stream can be disposed when
                    // the method returns. Freeze makes the bitmap read-only and usable from other
                    // threads.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = memoryStream;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    return bitmap;
                }

                // A relative path that exists still fails, because the absolute Uri below throws
                // and the catch returns null.
                if (!File.Exists(path))
                    return null;

                var fileBitmap = new BitmapImage();
                fileBitmap.BeginInit();
                // OnLoad reads the whole file at once, so the file is not held open after
                // conversion.
                fileBitmap.CacheOption = BitmapCacheOption.OnLoad;
                fileBitmap.UriSource = new Uri(path, UriKind.Absolute);
                fileBitmap.EndInit();
                fileBitmap.Freeze();

                return fileBitmap;
            }
            catch
            {
                // Bad base64, unreadable files and decode errors all become null, so the bound
                // image shows nothing.
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The conversion only works one way; this converter must not be used in TwoWay
            // bindings.
            throw new NotSupportedException();
        }
    }
}
