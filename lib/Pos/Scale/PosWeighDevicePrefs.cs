/*
 * Keeps the weigh auto-confirm flag as "1" or "0" in one file per device. A missing file, any
 * other content or an IOException on read means off, and a failed save leaves the stored value as
 * it was.
 */
namespace Garvora.Pos.Scale;

/// <summary>Настройка автоподтверждения веса — своя у каждого устройства (файл в XDG_CONFIG_HOME).</summary>
public static class PosWeighDevicePrefs
{
    /// <summary>
    /// An unset or empty XDG_CONFIG_HOME falls back to .config under the user profile, giving
    /// .config/garvora-pos/weigh-auto.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
            ? config
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
        "garvora-pos", "weigh-auto");

    public static bool LoadAuto()
    {
        try
        {
            return File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() == "1";
        }
        catch (IOException)
        {
            return false;
        }
    }

    public static void SaveAuto(bool on)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, on ? "1" : "0");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // не сохранилось — в этот раз останется как было
        }
    }
}
