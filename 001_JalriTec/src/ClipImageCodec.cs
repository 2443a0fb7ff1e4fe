using Avalonia;
using Avalonia.Media.Imaging;
using JalriTec.Core;

namespace JalriTec;

/// <summary>Bringt ein Clip-Bild in eine übertragbare Form: erkannte Rohdaten bis 8 MiB gehen unverändert durch,
/// sonst wird das Bild als PNG, notfalls als 90-%-JPEG kodiert und dabei bei Bedarf stufenweise auf eine kürzere
/// längste Kante verkleinert. Passt keine Stufe oder ist der Inhalt nicht lesbar, ergibt es `null`.</summary>
public static class ClipImageCodec
{
    // Stufen für die längste Kante; int.MaxValue = Originalgröße.
    private static readonly int[] Edges = [int.MaxValue, 3840, 2560, 1920, 1280];

    public const string MimePng = "image/png", MimeJpeg = "image/jpeg";

    public static ClipImage? Normalize(byte[]? raw, Bitmap? bmp)
    {
        // A bitmap decoded here is disposed at the end; one the caller passed stays the caller's.
        Bitmap? own = null;
        if (raw != null)
        {
            var sniffed = ClipImage.Sniff(raw);
            if (sniffed != null)
            {
                // The limit is 8 MiB = 8,388,608 bytes.
                if (raw.Length <= Protocol.ClipImageMax)
                {
                    // Non-PNG formats pass through with size (0, 0).
                    var (w, h) = PngSize(raw);
                    return new ClipImage(sniffed, raw, w, h);
                }
                // zu groß: decodieren und unten neu kodieren
                try { bmp ??= own = new Bitmap(new System.IO.MemoryStream(raw)); }
                catch { return null; }
            }
        }
        if (bmp == null) return null;
        using (own)
        foreach (var edge in Edges)
        {
            var px = bmp.PixelSize;
            int longSide = Math.Max(px.Width, px.Height);
            // Skaliert wird auf die längere Kante
            Bitmap? resized = null;
            if (edge != int.MaxValue)
            {
                // Only stages smaller than the image are tried. The int.MaxValue stage tries the
                // original first.
                if (longSide <= edge) continue;
                // Keeps the aspect ratio with integer division, e.g. 5000×3000 at 3840 becomes
                // 3840×2304. Math.Max keeps a very thin side at 1 pixel or more.
                resized = bmp.CreateScaledBitmap(new PixelSize(Math.Max(1, px.Width * edge / longSide), Math.Max(1, px.Height * edge / longSide)), BitmapInterpolationMode.HighQuality);
            }
            try
            {
                var use = resized ?? bmp;
                using var stream = new MemoryStream();
                use.Save(stream, new PngBitmapEncoderOptions());
                if (stream.Length <= Protocol.ClipImageMax)
                    return new ClipImage(MimePng, stream.ToArray(), use.PixelSize.Width, use.PixelSize.Height);
                using var jpeg = new MemoryStream();
                use.Save(jpeg, new JpegBitmapEncoderOptions { Quality = 90 });
                if (jpeg.Length <= Protocol.ClipImageMax)
                    return new ClipImage(MimeJpeg, jpeg.ToArray(), use.PixelSize.Width, use.PixelSize.Height);
            }
            finally { resized?.Dispose(); }
        }
        // Null is returned when even the 1280 stage fails both encodings.
        return null;
    }

    /// <summary>Breite/Höhe aus der IHDR-Kopfzeile eines PNG (Breite und Höhe je vier Byte big-endian ab
    /// Byte 16), `(0, 0)` falls der Inhalt kein lesbares PNG ist.</summary>
    public static (int W, int H) PngSize(byte[] d) => d.Length >= 24 && ClipImage.Sniff(d) == MimePng
        ? ((d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19], (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23])
        : (0, 0);
}
