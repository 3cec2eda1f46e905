namespace Garvora.Pos.Taking;

/// <summary>Язык гостя по заказу: выбранный на кассе язык чека и экрана гостя; пусто — язык точки.</summary>
public sealed class PosGuestLangPicks
{
    private readonly Dictionary<string, string> _picked = new(StringComparer.Ordinal);

    /// <summary>Выбранный язык заказа, если он ещё среди языков точки; иначе пусто.</summary>
    public string Picked(string? orderId, IReadOnlyList<string> options) =>
        orderId is not null && _picked.TryGetValue(orderId, out var code) && options.Contains(code, StringComparer.OrdinalIgnoreCase) ? code : "";

    /// <summary>Выбор языка заказа; пустой код возвращает язык точки. Без заказа выбирать не для чего.</summary>
    public void SetPicked(string? orderId, string code)
    {
        if (orderId is null) return;
        if (string.IsNullOrEmpty(code)) _picked.Remove(orderId);
        else _picked[orderId] = code;
    }
}

public static class PosGuestLang
{
    /// <summary>Подпись кнопки: код выбранного языка, а без выбора — языка точки ("EN", "RU").</summary>
    public static string ShortLabel(string primary, string picked) => (picked.Length > 0 ? picked : primary).ToUpperInvariant();
}
