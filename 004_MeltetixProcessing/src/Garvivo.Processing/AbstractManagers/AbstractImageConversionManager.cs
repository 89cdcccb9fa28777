using Garvivo.Processing.Platform;

namespace Garvivo.Processing.AbstractManagers;

public abstract class AbstractImageConversionManager
{
    /// <summary>
    /// Instance is a plain assignable field, so another converter can replace the default
    /// System.Drawing one.
    /// </summary>
    public static AbstractImageConversionManager Instance = new ImageConversionManager();

    // Convert JPG, BMP, TIF, or GIF (first frame) to PNG24 format (24-bit RGB format)
    public abstract byte[] ConvertToPng24(byte[] imageData);
}
