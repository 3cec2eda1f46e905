using Garvora.Core.Update;
using Garvora.Pos.App.Session;
using Garvora.Pos.Controller;
using Garvora.UI.Localization;

namespace Garvora.Pos.App.Ui;

/// <summary>Занята ли касса для установки обновления.</summary>
internal sealed record PosUpdateActivity(bool Free);

/// <summary>Строки обновления для полоски кассира и меню устройства (ru, иначе en).</summary>
internal static class PosUpdateTexts
{
    private static bool Ru => GarvoraLanguage.Current.StartsWith("ru", StringComparison.OrdinalIgnoreCase);

    /// <summary>Открытые листы, оплата и набранный, но не отправленный чек — касса занята.</summary>
    public static PosUpdateActivity Activity(bool hasSheets, IPosCheckout? checkout, TakingUi? taking) =>
        new(!hasSheets && checkout?.IsPaying != true && !(taking is { Active: true } t && (t.Lines.Count > 0 || t.Submitting)));

    /// <summary>«Доступна версия 1.2.3 (12.4 МБ)».</summary>
    public static string Available(string version, long? sizeBytes)
    {
        var size = sizeBytes is > 0 ? $" ({sizeBytes.Value / 1048576.0:0.0} {(Ru ? "МБ" : "MB")})" : "";
        return (Ru ? "Доступна версия " : "Version available: ") + version + size;
    }

    /// <summary>Подпись под «проверить обновления»; <paramref name="brief"/> — без времени проверки.</summary>
    public static string Row(UpdateRow row, bool brief)
    {
        var at = brief || row.CheckedAt is not { } c ? "" : " · " + c.ToLocalTime().ToString("HH:mm");
        return row.Stage switch
        {
            UpdateRowStage.Checking => Ru ? "Проверяю…" : "Checking…",
            UpdateRowStage.UpToDate => (Ru ? "Установлена последняя версия" : "Up to date") + at,
            UpdateRowStage.Available => Available(row.Available ?? "", row.SizeBytes) + at,
            UpdateRowStage.Failed => (Ru ? "Проверка не удалась" : "Check failed") + at,
            _ => "",
        };
    }

    /// <summary>Строка полоски по стадии; null — сказать нечего.</summary>
    public static string? Banner(UpdateState s) => s.Stage switch
    {
        UpdateStage.Available => Available(s.Version ?? "", s.SizeBytes),
        UpdateStage.Downloading => (Ru ? "Скачиваю обновление " : "Downloading update ") + s.Version + "…",
        UpdateStage.Installing => Ru ? "Устанавливаю обновление…" : "Installing the update…",
        UpdateStage.Ready => (Ru ? "Обновление {0} готово — перезапустите кассу" : "Update {0} is ready — restart the register")
            .Replace("{0}", s.Version ?? ""),
        UpdateStage.Restarting => Ru ? "Перезапуск…" : "Restarting…",
        // The error's own text is Russian (the controller's and the installer's): the English bar names only a version
        // that did not take.
        UpdateStage.Error => (Ru ? "Обновление не удалось" : "The update failed") + (s.Error is { Length: > 0 } e
            ? Ru ? ": " + e : e == UpdateController.NotApplied ? ": the register still runs the old version" : ""
            : ""),
        UpdateStage.Manual => (Ru ? "Обновление ставит администратор командой: " : "An administrator installs the update with: ") + s.Command,
        _ => null,
    };
}
