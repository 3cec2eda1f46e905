/*
 * Holds the user-facing strings for the location links feature in Russian and English, chosen by
 * locale, plus a helper that fills named placeholders. ForLocale returns one of two shared
 * instances: English only when the locale starts with "en" in any case, Russian for anything else
 * including null. Templates mark substitutions with braces, such as {url}, {n} and {domain}, and
 * Fill replaces them by exact, case-sensitive match.
 */
namespace Garvora.Pos.Service.WebLinks;

/// <summary>Тексты ссылок точки на языке кассы (русский; английский для "en"). Подстановки — {имя}.</summary>
public sealed record WebLinksTexts
{
    public string Cmd { get; init; } = "";
    public string CmdHint { get; init; } = "";
    public string Title { get; init; } = "";
    public string Empty { get; init; } = "";
    public string EmptyEditHint { get; init; } = "";
    public string Configure { get; init; } = "";
    public string Cancel { get; init; } = "";
    public string Save { get; init; } = "";
    public string Saved { get; init; } = "";
    public string SaveFailed { get; init; } = "";
    public string ReadFailed { get; init; } = "";
    public string Offline { get; init; } = "";
    public string Opened { get; init; } = "";
    /// <summary>{url}</summary>
    public string OpenFailed { get; init; } = "";
    public string Blocked { get; init; } = "";
    public string EditTitle { get; init; } = "";
    public string DomainsLabel { get; init; } = "";
    /// <summary>
    /// Describes the rule that a listed domain also admits its subdomains, which PosWebLinks.Reject
    /// checks with a "." + domain suffix match.
    /// </summary>
    public string DomainsHint { get; init; } = "";
    public string LinksLabel { get; init; } = "";
    public string LabelPlaceholder { get; init; } = "";
    public string UrlPlaceholder { get; init; } = "";
    public string AddRow { get; init; } = "";
    public string AddLink { get; init; } = "";
    public string RemoveLink { get; init; } = "";
    /// <summary>{n}</summary>
    public string LimitLinks { get; init; } = "";
    public string ErrLabel { get; init; } = "";
    /// <summary>
    /// ErrNotHttps, ErrCredentials, ErrDomain and ErrInvalid correspond by wording to the
    /// PosLinkReject values NotHttps, UserInfo, Domain and Invalid; unlike most texts here they
    /// start in lowercase.
    /// </summary>
    public string ErrNotHttps { get; init; } = "";
    public string ErrCredentials { get; init; } = "";
    public string ErrDomain { get; init; } = "";
    /// <summary>{domain}</summary>
    public string ErrDomainBad { get; init; } = "";
    public string ErrInvalid { get; init; } = "";

    /// <summary>
    /// Replaces every occurrence of {name} with ordinal matching; a template without that
    /// placeholder comes back unchanged. Example: Fill(En.LimitLinks, "n", "10") gives "At most 10
    /// links.".
    /// </summary>
    public static string Fill(string template, string name, string value) =>
        template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Returns one of the two shared instances, so every call for the same language yields the same
    /// object; its init-only properties cannot be changed afterwards.
    /// </summary>
    public static WebLinksTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    /// <summary>
    /// Russian set, used for null, empty and any locale not starting with "en", for example
    /// "de-DE".
    /// </summary>
    private static readonly WebLinksTexts Ru = new()
    {
        Cmd = "Ссылки",
        CmdHint = "Ссылки точки открываются в браузере.",
        Title = "Ссылки точки",
        Empty = "Ссылок пока нет.",
        EmptyEditHint = "Добавьте их в настройке.",
        Configure = "Настроить",
        Cancel = "Отмена",
        Save = "Сохранить",
        Saved = "Ссылки сохранены",
        SaveFailed = "Ссылки не сохранены. Повторите.",
        ReadFailed = "Ссылки не прочитаны.",
        Offline = "Нет сети: ссылки недоступны.",
        Opened = "Открыто в браузере",
        OpenFailed = "Браузер не открылся. Адрес: {url}",
        Blocked = "Этот адрес не из разрешённых доменов.",
        EditTitle = "Настройка ссылок",
        DomainsLabel = "Разрешённые домены",
        DomainsHint = "По одному в строке. Поддомены тоже разрешены.",
        LinksLabel = "Ссылки",
        LabelPlaceholder = "Название",
        UrlPlaceholder = "https://",
        AddRow = "Добавить строку",
        AddLink = "Добавить ссылку",
        RemoveLink = "Убрать",
        LimitLinks = "Не больше {n} ссылок.",
        ErrLabel = "У ссылки нет названия.",
        ErrNotHttps = "нужен адрес https://",
        ErrCredentials = "в адресе не должно быть логина и пароля",
        ErrDomain = "домен не из разрешённых",
        ErrDomainBad = "Не домен: {domain}",
        ErrInvalid = "адрес не читается",
    };

    /// <summary>
    /// English set, selected for "en", "EN-us" or any other locale whose first two letters are "en"
    /// in any case.
    /// </summary>
    private static readonly WebLinksTexts En = new()
    {
        Cmd = "Links",
        CmdHint = "The location's links open in the browser.",
        Title = "Location links",
        Empty = "No links yet.",
        EmptyEditHint = "Add them in the settings.",
        Configure = "Configure",
        Cancel = "Cancel",
        Save = "Save",
        Saved = "Links saved",
        SaveFailed = "Links not saved. Try again.",
        ReadFailed = "Links could not be read.",
        Offline = "Offline: links are unavailable.",
        Opened = "Opened in the browser",
        OpenFailed = "The browser did not open. Address: {url}",
        Blocked = "This address is not in the allowed domains.",
        EditTitle = "Link settings",
        DomainsLabel = "Allowed domains",
        DomainsHint = "One per line. Subdomains are allowed too.",
        LinksLabel = "Links",
        LabelPlaceholder = "Title",
        UrlPlaceholder = "https://",
        AddRow = "Add row",
        AddLink = "Add link",
        RemoveLink = "Remove",
        LimitLinks = "At most {n} links.",
        ErrLabel = "A link has no title.",
        ErrNotHttps = "an https:// address is needed",
        ErrCredentials = "the address must not hold a login or password",
        ErrDomain = "the domain is not allowed",
        ErrDomainBad = "Not a domain: {domain}",
        ErrInvalid = "the address cannot be read",
    };
}
