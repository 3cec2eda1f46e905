using System.Security.Cryptography;

namespace Garvora.Core.Support;

/// <summary>UUID версии 7 (RFC 9562): 48 бит времени в мс, затем случайные биты — ключи растут со временем.</summary>
public static class Uuid7
{
    public static string Generate(long unixMs)
    {
        Span<byte> b = stackalloc byte[16];
        RandomNumberGenerator.Fill(b);
        for (var i = 0; i < 6; i++)
            b[i] = (byte)(unixMs >> (8 * (5 - i)));
        b[6] = (byte)(0x70 | (b[6] & 0x0F));
        b[8] = (byte)(0x80 | (b[8] & 0x3F));
        var hex = Convert.ToHexStringLower(b);
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }
}
