/*
 * Decodes downloaded image bytes for display.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace TelroVia.Ui;

public static class Images
{
    /// <summary>A frozen bitmap decoded at most maxWidth pixels wide, or null when the bytes are no image.</summary>
    public static BitmapImage? FromBytes(byte[] bytes, int maxWidth)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.DecodePixelWidth = maxWidth;
            img.StreamSource = new MemoryStream(bytes);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or ArgumentException or IOException) { return null; }
    }
}
