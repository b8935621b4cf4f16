// Stand-in written for this project: the part of BarcodeLib (namespace BarcodeStandard) that the WPF program
// calls, drawing EAN-13, Code 39 and Code 128 bar codes. No package registry serves BarcodeLib, so the bars
// come from ZXing.Net's encoders and are drawn with SkiaSharp.
using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.OneD;

namespace BarcodeStandard
{
    /// <summary>
    /// The bar code symbologies the program uses.
    /// </summary>
    public enum Type
    {
        Ean13,
        Code39,
        Code128
    }

    public class Barcode
    {
        /// <summary>
        /// Draws the encoded text below the bars.
        /// </summary>
        public bool IncludeLabel { get; set; }

        /// <summary>
        /// Draws the bar code of data into an image of width x height pixels. Throws ArgumentException when the
        /// data can't be encoded in that symbology (e.g. an EAN-13 that isn't 12 or 13 digits).
        /// </summary>
        public SKImage Encode(Type type, string data, SKColor foreColor, SKColor backColor, int width, int height)
        {
            OneDimensionalCodeWriter writer = type switch
            {
                Type.Ean13 => new EAN13Writer(),
                Type.Code39 => new Code39Writer(),
                _ => new Code128Writer()
            };
            BarcodeFormat format = type switch
            {
                Type.Ean13 => BarcodeFormat.EAN_13,
                Type.Code39 => BarcodeFormat.CODE_39,
                _ => BarcodeFormat.CODE_128
            };
            // 1 pixel a module; the modules are widened to fit the image below.
            BitMatrix matrix = writer.encode(data, format, 1, 1, new Dictionary<EncodeHintType, object> { { EncodeHintType.MARGIN, 10 } });

            using var surface = SKSurface.Create(new SKImageInfo(width, height));
            SKCanvas canvas = surface.Canvas;
            canvas.Clear(backColor);

            using var paint = new SKPaint { Color = foreColor, IsAntialias = false };
            float labelHeight = IncludeLabel ? height / 5f : 0;
            float barHeight = height - labelHeight;
            // Whole pixels a module, so that every bar and gap keeps its width; the symbol centred.
            int module = Math.Max(1, width / matrix.Width);
            int offset = (width - module * matrix.Width) / 2;
            for (int x = 0; x < matrix.Width; x++)
            {
                if (matrix[x, 0])
                    canvas.DrawRect(offset + x * module, 0, module, barHeight, paint);
            }

            if (IncludeLabel)
            {
                using var font = new SKFont(SKTypeface.Default, labelHeight * 0.8f);
                using var textPaint = new SKPaint { Color = foreColor, IsAntialias = true };
                canvas.DrawText(data, width / 2f, height - labelHeight * 0.2f, SKTextAlign.Center, font, textPaint);
            }

            return surface.Snapshot();
        }
    }
}
