/*
 * Holds the weighing window's eleven captions in Russian and English, and picks one set by the
 * interface locale.
 */
namespace Garvora.Pos.Scale;

/// <summary>Тексты окна взвешивания по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosWeighTexts(string Title, string Reading, string Unstable, string Confirm, string Manual, string Add,
    string Auto, string AutoHint, string AutoPending, string NoScale, string Cancel)
{
    /// <summary>
    /// A case-insensitive "ru" prefix matches "ru", "ru-RU" and similar; null, empty or any other
    /// locale gives English.
    /// </summary>
    public static PosWeighTexts For(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// Arguments follow the record's positional order, so a new caption goes at the same place in
    /// both sets. AutoHint states the 1500 ms of PosWeighSession.AutoHoldMs and must change with
    /// it.
    /// </summary>
    private static readonly PosWeighTexts Ru = new("Взвешивание", "Вес стабилен", "Вес не успокоился", "Подтвердить вес",
        "Вес вручную, кг", "Добавить", "Подтверждать сам", "Стабильный вес подтвердится через полторы секунды.",
        "Вес стабилен — подтверждаю…", "Весы не отвечают: проверьте мост или введите вес вручную.", "Отмена");

    private static readonly PosWeighTexts En = new("Weighing", "Weight is stable", "Weight is settling", "Confirm weight",
        "Weight by hand, kg", "Add", "Confirm by itself", "A stable weight is confirmed after a second and a half.",
        "Weight is stable — confirming…", "The scale does not answer: check the bridge or type the weight.", "Cancel");
}
