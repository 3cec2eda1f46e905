using System.Text.Json.Nodes;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

/// <summary>Сообщение кухне по заказу.</summary>
public static class PosKitchenMsg
{
    /// <summary>Самое длинное сообщение, что уходит на кухню.</summary>
    public const int MaxLength = 280;
}

/// <summary>Правила сообщений кухне: когда можно писать, какой текст уходит, шаблоны точки.</summary>
public static class PosKitchenMsgs
{
    /// <summary>Писать кухне можно по сохранённому заказу: у нового чека кухне ещё нечего читать.</summary>
    public static bool Available(TakingUi ui) => ui.Active && ui.TargetOrder is { OrderId.Length: > 0 };

    /// <summary>Текст, как он уйдёт: без пробелов по краям, переводы строк и повторы пробелов — один пробел.</summary>
    public static string Normalize(string text) =>
        string.Join(' ', text.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Текст, который можно отправить (приведённый); null — пустой или длиннее <see cref="PosKitchenMsg.MaxLength"/>.</summary>
    public static Ok<string>? Validated(PosKitchenMsgTexts _, string? text) =>
        Normalize(text ?? "") is { Length: > 0 and <= PosKitchenMsg.MaxLength } n ? new Ok<string>(n) : null;

    /// <summary>Шаблоны сообщений точки в хранилище.</summary>
    public static string TemplatesPath(string ownerId, string locationId) =>
        $"users/{ownerId}/locations/{locationId}/kitchen-msg-templates.json";

    /// <summary>Шаблоны из файла: {"templates": [...]} или просто массив строк; пустые и повторы пропускаются.</summary>
    public static IReadOnlyList<string> Templates(JsonNode? doc)
    {
        var list = (doc as JsonArray ?? doc?["templates"] as JsonArray) ?? [];
        return list.Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? Normalize(s) : "")
            .Where(s => s.Length is > 0 and <= PosKitchenMsg.MaxLength).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>Свои шаблоны точки, а без них — шаблоны по умолчанию.</summary>
    public static IReadOnlyList<string> Effective(IReadOnlyList<string> own, IReadOnlyList<string> defaults) =>
        own.Count > 0 ? own : defaults;
}
