using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.UI.Theme;

public enum PosThemeMode
{
    /// <summary>The till follows the scheme its location chose.</summary>
    Site = 0,
    /// <summary>The till keeps its own scheme.</summary>
    Own = 1,
}

/// <summary>The device's own choice: follow the site, or one scheme of its own.</summary>
public sealed record PosDeviceTheme(PosThemeMode Mode, string? OwnId);

/// <summary>The scheme a location chose in its settings: id, base and optional accent (0xRRGGBB).</summary>
public sealed record PosThemeSource(string? Id, string? Base, uint? Accent);

/// <summary>The scheme to apply: id, base and the accent over it.</summary>
public sealed record PosThemeRequest(string Id, string Base, uint? Accent);

/// <summary>Which scheme wins: an own choice on the device, else the site's.</summary>
public static class PosThemeChoice
{
    /// <summary>The site's scheme when it is a known one, else the plain scheme of its base.</summary>
    public static string SiteId(PosThemeSource site, IReadOnlyList<string> known) =>
        site.Id is { } id && known.Contains(id) ? id : site.Base == "dark" ? "dark" : "light";

    public static PosThemeRequest Pick(PosThemeSource site, PosDeviceTheme device, IReadOnlyList<string> known)
    {
        if (device.Mode == PosThemeMode.Own && device.OwnId is { } own && known.Contains(own))
            return new PosThemeRequest(own, GarvoraPosThemes.Resolve(own).Base, null);
        var id = SiteId(site, known);
        return new PosThemeRequest(id, GarvoraPosThemes.Resolve(id, site.Base).Base, site.Accent);
    }
}

/// <summary>
/// pos-theme.json: the device's choice and the last site scheme, so the till starts in the right
/// colours before the location's settings arrive.
/// </summary>
public sealed class PosThemeChoiceStore(string path)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private sealed record File(PosDeviceTheme? Device, PosThemeSource? Site);

    public (PosDeviceTheme Device, PosThemeSource Site) Load()
    {
        var f = Read();
        return (f.Device ?? new PosDeviceTheme(PosThemeMode.Site, null), f.Site ?? new PosThemeSource(null, "light", null));
    }

    public void SaveDevice(PosDeviceTheme device) => Write(Read() with { Device = device });

    public void SaveLastSite(PosThemeSource site) => Write(Read() with { Site = site });

    private File Read()
    {
        try
        {
            return System.IO.File.Exists(path)
                ? JsonSerializer.Deserialize<File>(System.IO.File.ReadAllText(path), Json) ?? new File(null, null)
                : new File(null, null);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // испорченный файл — как будто его нет
            return new File(null, null);
        }
    }

    private void Write(File f)
    {
        var tmp = path + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(f, Json));
        System.IO.File.Move(tmp, path, overwrite: true);
    }
}
