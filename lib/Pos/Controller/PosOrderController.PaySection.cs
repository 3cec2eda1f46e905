namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>
    /// Страница настройки раздела оплаты (чаевые, способы, округление…) в веб-админке точки на языке кассы; нет адреса
    /// админки — null.
    /// </summary>
    public Task<string?> PaySectionConfigureUrlAsync(string section, string? locationId, string? adminWebBase, string? locale, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(adminWebBase)) return Task.FromResult<string?>(null);
        var lang = string.IsNullOrEmpty(locale) ? "en" : locale.Split('-', '_')[0];
        var path = locationId is { Length: > 0 } id ? "/locations/" + Uri.EscapeDataString(id) + "/payments" : "/payments";
        return Task.FromResult<string?>($"{adminWebBase.TrimEnd('/')}/{lang}{path}#{Uri.EscapeDataString(section)}");
    }
}
