/*
 * Turns an image file path into a base64 JPEG data URI, scaled to 256 pixels wide, for use in
 * place of the path. ToDataUri passes through values it cannot or need not convert, and
 * EncodeAsJpegDataUri decodes and re-encodes the file.
 */
using System;
using System.IO;

namespace OBRENEX.Helpers
{
    public static class ProductImageHelper
    {
        public static string ToDataUri(string imagePath)
        {
            // Blank values, existing image data URIs and paths to files that do not exist are
            // returned as given, with null becoming an empty string.
            if (string.IsNullOrWhiteSpace(imagePath) || IsDataUri(imagePath) || !File.Exists(imagePath))
            {
                return imagePath ?? string.Empty;
            }

            return EncodeAsJpegDataUri(imagePath);
        }

        /// <summary>
        /// Kept apart from ToDataUri so that the checks above run without loading WPF, which a
        /// machine without the Windows desktop runtime does not have.
        /// </summary>
        private static string EncodeAsJpegDataUri(string imagePath)
        {
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // Only the width is set, so WPF keeps the aspect ratio when decoding; OnLoad and
                // Freeze load the pixels fully so the file is not held open.
                bitmap.DecodePixelWidth = 256;
                bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();

                var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 };
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));

                using var stream = new MemoryStream();
                encoder.Save(stream);
                return $"data:image/jpeg;base64,{Convert.ToBase64String(stream.ToArray())}";
            }
            catch
            {
                // Any decode or encode failure, including a relative path rejected by Uri, hands
                // back the original path.
                return imagePath;
            }
        }

        public static bool IsDataUri(string value)
        {
            return value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
