using System.Globalization;

namespace Garvora.Pos.App.Design.Save;

/// Что показать после итога сохранения.
public enum PosDesignSaveNext { Close, Retry, Resume, Conflict, Limit }

/// Профиль устройства в файле точки: id профиля, имя, устройство и когда его правили.
public sealed record PosDesignProfileRow(string WorkspaceId, string Name, string? DeviceName, DateTimeOffset? UpdatedAt);

public static class PosDesignSaveRules
{
    /// Профиль, не правленный дольше этого, помечается устаревшим.
    public static readonly TimeSpan Stale = TimeSpan.FromDays(90);

    /// Подпись профиля: когда правили, или метка устаревшего.
    public static string ProfileCaption(PosDesignProfileRow r, string stale) =>
        r.UpdatedAt is not { } at || DateTimeOffset.UtcNow - at > Stale
            ? stale
            : at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
}
