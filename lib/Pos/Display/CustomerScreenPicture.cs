namespace Garvora.Pos.Display;

/// <summary>Где показывается экран покупателя и что он умеет (видео, картинки).</summary>
public sealed record CustomerScreenSupport(string Id, bool Video, bool Images)
{
    /// <summary>Экран покупателя кассы на Linux: видео через ffmpeg, картинки.</summary>
    public static readonly CustomerScreenSupport LinuxPos = new("linux-pos", true, true);
}

/// <summary>Благодарность после оплаты: включена ли, сколько секунд, свой текст.</summary>
public sealed record CustomerScreenThanks(bool On, int? Seconds, string? Text);

/// <summary>Заставка: вид ("logo", "text", "images", "video"), картинки и их смена, видео с постером, текст.</summary>
public sealed record CustomerScreenIdle(string Mode, IReadOnlyList<string> Slides, int IntervalSec, string? Video, string? Poster,
    string? Text);

/// <summary>Настройка экрана покупателя с сайта для одного экрана кассы (или по умолчанию).</summary>
public sealed record CustomerScreenConfig(
    bool Enabled,
    int Rev,
    string? Theme = null,
    string Side = "auto",
    double TextScale = 1,
    IReadOnlyList<string>? Blocks = null,
    bool ItemImages = false,
    string Name = "",
    CustomerScreenIdle? Idle = null,
    CustomerScreenThanks? Thanks = null,
    IReadOnlyList<string>? Platforms = null);

/// <summary>Что сайт говорит экрану покупателя на этой кассе: настройка и включён ли (null — сайт молчит).</summary>
public sealed record CustomerScreenResolved(CustomerScreenConfig? Config, bool? Enabled);

/// <summary>Настройки экрана покупателя с сайта: общая и по экранам кассы (workspace).</summary>
public sealed record CustomerScreenSiteSource(CustomerScreenConfig? Default, IReadOnlyDictionary<string, CustomerScreenConfig> Workspaces)
{
    public static readonly CustomerScreenSiteSource Empty = new(null, new Dictionary<string, CustomerScreenConfig>());

    /// <summary>Настройка экрана кассы, а без неё — общая; не для этой платформы — как будто её нет.</summary>
    public CustomerScreenResolved Resolve(string? workspaceId, CustomerScreenSupport support)
    {
        var config = workspaceId is not null && Workspaces.TryGetValue(workspaceId, out var own) ? own : Default;
        if (config is null) return new CustomerScreenResolved(null, null);
        if (config.Platforms is { Count: > 0 } p && !p.Contains(support.Id)) return new CustomerScreenResolved(null, null);
        return new CustomerScreenResolved(config, config.Enabled);
    }
}

/// <summary>Содержимое экрана в фазе: строки или чек, сторона колонки чека, блоки, заставка.</summary>
public sealed record CustomerScreenView(
    int Rev,
    string Phase,
    IReadOnlyList<string> Lines,
    CustomerScreenTicket? Ticket,
    CustomerScreenConfig? Config,
    string Side = "full",
    double TextScale = 1,
    string IdleMode = "logo",
    string? IdleVideo = null,
    string? LogoUrl = null,
    string Name = "",
    bool ItemImages = false,
    IReadOnlyList<string>? Blocks = null)
{
    public static readonly IReadOnlyList<string> DefaultBlocks = ["header", "ticketLines", "savings", "fees", "tips", "total", "payQr"];

    /// <summary>"ticket" — разобранный чек по блокам, иначе строки.</summary>
    public string Render => Ticket is not null ? "ticket" : "lines";

    public IReadOnlyList<string> VisibleBlocks => Blocks ?? DefaultBlocks;
}

/// <summary>Картинка экрана покупателя: как раньше (только строки) или по настройке сайта в теме.</summary>
public sealed record CustomerScreenPicture(
    CustomerScreenView View,
    bool Legacy,
    string? ThemeId,
    string? ThemeBase,
    string PlaceName,
    string IdleText,
    string ThanksText)
{
    public string Phase => View.Phase;

    public static CustomerScreenPicture LegacyOf(IReadOnlyList<string> lines) =>
        new(new CustomerScreenView(0, lines.Count > 0 ? "ticket" : "idle", lines, null, null), true, null, null, "", "", "");

    /// <summary>Сторона колонки чека: "auto" — слева на широком экране (от 3:2), иначе во весь экран.</summary>
    public string SideFor(double width, double height)
    {
        var side = View.Side;
        if (side != "auto") return side is "left" or "right" ? side : "full";
        return height > 0 && width / height >= 1.5 ? "left" : "full";
    }
}

/// <summary>Собирает картинку экрана покупателя из входа, фазы и настройки сайта.</summary>
public static class CustomerScreenPictures
{
    public static CustomerScreenPicture Build(CustomerScreenInput input, string phase, CustomerScreenSupport support,
        string? themeId, string? themeBase, Func<string, string?> baseOf, string thanksText)
    {
        var config = (input.Site ?? CustomerScreenSiteSource.Empty).Resolve(input.WorkspaceId, support).Config;
        if (config is null)
            return CustomerScreenPicture.LegacyOf(phase is "ticket" or "payment" ? input.Lines : []);
        var theme = config.Theme ?? themeId;
        var idle = config.Idle;
        var mode = idle?.Mode ?? "logo";
        if ((mode == "video" && !support.Video) || (mode == "images" && !support.Images)) mode = "logo";
        var shows = phase is "ticket" or "payment";
        var view = new CustomerScreenView(config.Rev, phase, shows ? input.Lines : [], shows || phase == "thanks" ? input.Ticket : null, config,
            config.Side, config.TextScale > 0 ? config.TextScale : 1, mode, support.Video ? idle?.Video : null, input.LogoUrl,
            config.Name, config.ItemImages, config.Blocks);
        return new CustomerScreenPicture(view, false, theme, (theme is null ? null : baseOf(theme)) ?? themeBase,
            input.PlaceName ?? "", idle?.Text ?? input.PlaceName ?? "", config.Thanks?.Text ?? thanksText);
    }
}
