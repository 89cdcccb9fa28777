/*
 * Decodes image bytes with Image.FromStream and redraws them onto a fixed 256x256, 24-bit RGB
 * bitmap with high-quality bicubic scaling. It returns the PNG encoding of that bitmap. Any input
 * that GDI+ cannot decode throws from FromStream.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Garvivo.Processing.Platform;

using AbstractManagers;

internal class ImageConversionManager : AbstractImageConversionManager
{
    public override byte[] ConvertToPng24(byte[] imageData) {
        using var msIn = new MemoryStream(imageData);
        using var original = Image.FromStream(msIn);
        // The target size is fixed and ignores the source's aspect ratio. An 800x600 photo, for
        // example, is stretched to 256x256.
        using var bmp = new Bitmap(256, 256, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp))
        {
            // SourceCopy writes the scaled pixels over the canvas directly instead of blending
            // them with what is already there.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            g.DrawImage(original, 0, 0, bmp.Width, bmp.Height);
        }

        using var msOut = new MemoryStream();
        bmp.Save(msOut, System.Drawing.Imaging.ImageFormat.Png);
        return msOut.ToArray();
    }
}
