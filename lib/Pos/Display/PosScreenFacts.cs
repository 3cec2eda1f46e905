using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Display;

/// <summary>Экран окна кассы: диагональ в дюймах (если известна), размер в пикселях, масштаб системы.</summary>
public sealed record PosScreenProbe(double? DiagonalIn, int WidthPx, int HeightPx, double? Scale)
{
    public static readonly PosScreenProbe Unknown = new(null, 0, 0, null);
}

/// <summary>Монитор в отчёте об устройстве: размер, масштаб и dpi, сенсор, основной ли, чей (cashier/customer/free), диагональ.</summary>
public sealed record PosScreenInfo(int WidthPx, int HeightPx, double? Scale, double? Dpi, bool? Touch, bool Primary, string Role,
    double? DiagonalIn);

/// <summary>Окно кассы в отчёте: полезный размер, на каком мониторе, во весь ли экран.</summary>
public sealed record PosWindowInfo(int Width, int Height, int ScreenIndex, bool FullScreen);

/// <summary>Снимок устройства для отчёта: мониторы, сенсор, вид устройства, система и железо, версия кассы.</summary>
public sealed record PosDeviceSnapshot(
    string Platform,
    IReadOnlyList<PosScreenInfo> Screens,
    string App,
    string? FormFactor,
    string? FormFactorWire,
    string Os,
    string? OsVersion,
    string? Vendor,
    string? Product,
    string AppVersion,
    int? ScreenCount,
    bool ScreenCountKnown,
    PosWindowInfo? Window);

/// <summary>Физический размер экрана из EDID.</summary>
public static class PosEdid
{
    /// <summary>Диагональ в дюймах из базового блока EDID: размер изображения в мм (байты 66–68), иначе в см (21–22).</summary>
    public static double? DiagonalIn(byte[] edid)
    {
        if (edid.Length < 128) return null;
        var wMm = edid[66] | ((edid[68] & 0xF0) << 4);
        var hMm = edid[67] | ((edid[68] & 0x0F) << 8);
        if (wMm > 0 && hMm > 0) return Inches(wMm, hMm);
        return edid[21] > 0 && edid[22] > 0 ? Inches(edid[21] * 10.0, edid[22] * 10.0) : null;
    }

    /// <summary>Коннектор DRM («card0-HDMI-A-1») — тот же выход, что у X («HDMI-1», «HDMI-A-1»).</summary>
    public static bool SameDrmConnector(string drm, string output)
    {
        var dash = drm.IndexOf('-');
        var connector = dash >= 0 ? drm[(dash + 1)..] : drm;
        static string Plain(string s) => s.Replace("-A-", "-").Replace("-a-", "-");
        return string.Equals(connector, output, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Plain(connector), Plain(output), StringComparison.OrdinalIgnoreCase);
    }

    internal static double Inches(double wMm, double hMm) => Math.Round(Math.Sqrt(wMm * wMm + hMm * hMm) / 25.4, 1);
}
