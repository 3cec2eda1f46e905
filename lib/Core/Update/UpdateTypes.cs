namespace Garvora.Core.Update;

/// <summary>Где обновление в своём пути: предложено, качается, ставится, готово к перезапуску;
/// Manual — ставит администратор командой, Error — последняя попытка не удалась.</summary>
public enum UpdateStage
{
    Idle,
    Available,
    Downloading,
    Installing,
    Ready,
    Restarting,
    Error,
    Manual,
}

/// <summary>Состояние обновления для полоски кассира.</summary>
/// <param name="Visible">Полоску показывать: есть что сказать, касса свободна, кассир не отложил.</param>
/// <param name="Command">Команда установки для Manual (и для Error, когда её можно выполнить вручную).</param>
public sealed record UpdateState(
    UpdateStage Stage,
    string? Version = null,
    long? SizeBytes = null,
    string? Command = null,
    string? Error = null,
    bool Visible = false);

/// <summary>Строка «проверить обновления» меню устройства.</summary>
public enum UpdateRowStage
{
    Idle,
    Checking,
    UpToDate,
    Available,
    Failed,
}

/// <param name="Available">Версия, найденная последней проверкой.</param>
public sealed record UpdateRow(UpdateRowStage Stage, string? Available = null, long? SizeBytes = null, DateTimeOffset? CheckedAt = null);

/// <summary>Новая версия в ленте обновлений.</summary>
public sealed record UpdateOffer(string Version, Uri Url, string? Sha256, long? SizeBytes);

/// <summary>Итог установки: готово к перезапуску, либо ставит администратор (<see cref="Command"/>).</summary>
public sealed record UpdateInstallResult(bool Installed, string? Command = null);

/// <summary>Откуда берутся и как ставятся обновления.</summary>
public interface IUpdateSource
{
    /// <summary>False — этот способ установки не обновляется (запуск из сборки).</summary>
    bool Enabled { get; }

    /// <summary>Новая версия или null, если текущая последняя. Сбой — исключение.</summary>
    Task<UpdateOffer?> CheckAsync(string currentVersion, CancellationToken ct);

    Task<UpdateInstallResult> InstallAsync(UpdateOffer offer, IProgress<double>? progress, CancellationToken ct);
}

/// <summary>Сведения об обновлении для отчёта устройства.</summary>
public sealed record UpdateReport(string Current, UpdateStage Stage, string? Available, string? Error, DateTimeOffset? CheckedAt);
