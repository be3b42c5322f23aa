/*
 * Stand-in for the ZXing.Net SkiaSharp binding (ZXing.Net.Bindings.SkiaSharp), which the package
 * registry here does not serve. It is a ZXing.Net BarcodeReader<SKBitmap> that reads a bitmap's
 * pixels into ZXing's own RGBLuminanceSource; all decoding is done by the ZXing.Net package.
 */
using SkiaSharp;

namespace ZXing.SkiaSharp;

public sealed class BarcodeReader : BarcodeReader<SKBitmap>
{
    public BarcodeReader()
        : base(null, ToLuminanceSource, null)
    {
    }

    private static LuminanceSource ToLuminanceSource(SKBitmap bitmap)
    {
        using var converted = bitmap.ColorType == SKColorType.Bgra8888
            ? bitmap.Copy()
            : bitmap.Copy(SKColorType.Bgra8888);
        return new RGBLuminanceSource(converted.Bytes, converted.Width, converted.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
    }
}
