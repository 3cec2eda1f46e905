/*
 * Turns label text into ZXing module patterns and renders a linear pattern as a grayscale PNG.
 * Linear and Qr return plain bool arrays. Png builds a PNG file by hand: it writes the signature,
 * the IHDR, zlib-compressed IDAT and IEND chunks, and a CRC for each chunk.
 */
using System.IO.Compression;
using Garvora.Pos.Service.LabelPrint;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace Garvora.Print.Render;

/// <summary>Штрихкоды и QR этикеток (ZXing.Net): модули кода и растр PNG для принтера.</summary>
public static class Barcodes
{
    /// <summary>Модули линейного кода (true — штрих); данные, которые символика не берёт, — null.</summary>
    public static bool[]? Linear(string text, Symbology symbology)
    {
        // Auto picks EAN-13 only for exactly 13 ASCII digits. Any other Auto text, including 8
        // digits, goes to Code 128.
        var format = symbology switch
        {
            Symbology.Ean13 => BarcodeFormat.EAN_13,
            Symbology.Ean8 => BarcodeFormat.EAN_8,
            Symbology.UpcA => BarcodeFormat.UPC_A,
            Symbology.Auto when text.Length == 13 && text.All(char.IsAsciiDigit) => BarcodeFormat.EAN_13,
            _ => BarcodeFormat.CODE_128,
        };
        try
        {
            // Asking for width 0, height 1 and no margin makes ZXing draw at its smallest size, so
            // each column of the one-row matrix is one module.
            var m = new MultiFormatWriter().encode(text, format, 0, 1, new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 });
            return Enumerable.Range(0, m.Width).Select(x => m[x, 0]).ToArray();
        }
        catch (Exception e) when (e is ArgumentException or WriterException)
        {
            // ZXing throws for text the chosen symbology cannot carry, such as letters in an EAN,
            // and that case becomes null.
            return null;
        }
    }

    /// <summary>Модули QR (строка за строкой); уровень коррекции по умолчанию M.</summary>
    public static bool[,]? Qr(string text, ErrorCorrectionLevel? level)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // ZXing's matrix is indexed [x, y] with 1 for dark. The copy below turns it into row-major
        // [y, x], which is the layout QrMatrix reads.
        var code = Encoder.encode(text, level ?? ErrorCorrectionLevel.M,
            new Dictionary<EncodeHintType, object> { [EncodeHintType.CHARACTER_SET] = "UTF-8" });
        var bits = new bool[code.Matrix.Height, code.Matrix.Width];
        for (var y = 0; y < code.Matrix.Height; y++)
            for (var x = 0; x < code.Matrix.Width; x++)
                bits[y, x] = code.Matrix[x, y] == 1;
        return bits;
    }

    /// <summary>Линейный код растром PNG (оттенки серого): модуль — <paramref name="module"/> точек, высота —
    /// <paramref name="height"/> точек, поля по 10 модулей.</summary>
    public static byte[] Png(bool[] modules, int module, int height)
    {
        // Example: 95 modules at 2 dots per module gives quiet = 20 and width = 95·2 + 2·20 = 230
        // dots.
        var quiet = 10 * module;
        var width = modules.Length * module + 2 * quiet;
        // Each PNG scanline starts with a filter-type byte, which is left at 0 (no filter), hence
        // width + 1 bytes per row.
        var raw = new byte[(width + 1) * height];
        for (var y = 0; y < height; y++)
        {
            var row = y * (width + 1);
            for (var x = 0; x < width; x++)
            {
                var i = x - quiet;
                // Columns inside the quiet zones, or past the last module, stay white (255). Dark
                // modules become black (0).
                raw[row + 1 + x] = (byte)(i >= 0 && i / module < modules.Length && modules[i / module] ? 0 : 255);
            }
        }
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BigEndian(header, 0, (uint)width);
        BigEndian(header, 4, (uint)height);
        // Colour type, compression, filter and interlace stay 0: plain grayscale, deflate, no
        // interlace.
        header[8] = 8; // 8 бит, оттенки серого
        Chunk(png, "IHDR", header);
        using (var z = new MemoryStream())
        {
            // The zlib stream must be disposed before z.ToArray() so that it flushes. leaveOpen
            // keeps z readable afterwards.
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
            Chunk(png, "IDAT", z.ToArray());
        }
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4];
        // The length counts only the data, while the CRC covers the type bytes together with the
        // data.
        BigEndian(len, 0, (uint)data.Length);
        s.Write(len);
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        s.Write(body);
        var crc = new byte[4];
        BigEndian(crc, 0, Crc32(body));
        s.Write(crc);
    }

    /// <summary>
    /// PNG stores its integers with the most significant byte first.
    /// </summary>
    private static void BigEndian(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    private static uint Crc32(byte[] data)
    {
        // This is the reflected CRC-32 that PNG chunks use: it starts from all ones, processes 8
        // bits per byte, and inverts the result at the end.
        var c = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            c ^= b;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
