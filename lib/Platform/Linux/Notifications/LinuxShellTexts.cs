namespace Garvora.Platform.Linux.Notifications;

/// <summary>Подписи оболочки на рабочем столе (значок в области уведомлений).</summary>
public sealed class LinuxShellTexts
{
    /// <summary>Пункт «открыть окно».</summary>
    public string Open { get; init; } = "Open";
}
