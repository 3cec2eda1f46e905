namespace Garvora.Pos.Display;

/// <summary>Экран покупателя кассы: показать строки или разобранный вход.</summary>
public interface IPosCustomerScreen
{
    void Show(IReadOnlyList<string> lines);

    void Show(CustomerScreenInput input);
}

/// <summary>Сумма с подписью (скидка, сбор, чаевые, итог).</summary>
public sealed record CustomerScreenAmount(string Label, string Amount);

/// <summary>Позиция чека на экране покупателя: количество («2× »), название, сумма, фото.</summary>
public sealed record CustomerScreenRow(string Qty, string Name, string Amount, string? ImageUrl = null);

/// <summary>QR оплаты на экране покупателя.</summary>
public sealed record CustomerScreenQr(string Url, string Hint);

/// <summary>Сдача покупателю после оплаты: показывается в благодарности (вход без строк, чек со сдачей).</summary>
public sealed record CustomerScreenChange(string Label, string Amount)
{
    public string Line() => Label.Length > 0 ? Label + ": " + Amount : Amount;
}

/// <summary>Чек для экрана покупателя по частям.</summary>
public sealed record CustomerScreenTicket(
    IReadOnlyList<CustomerScreenRow> Items,
    IReadOnlyList<CustomerScreenAmount> Savings,
    IReadOnlyList<CustomerScreenAmount> Fees,
    IReadOnlyList<CustomerScreenAmount> Tips,
    string Saved,
    CustomerScreenAmount? Total,
    CustomerScreenQr? PayQr = null,
    CustomerScreenChange? Change = null);

/// <summary>Разбор строк чека «название\tсумма»: последняя — итог, отрицательные — скидки, «+ …» — сборы.</summary>
public static class CustomerDisplay
{
    public static CustomerScreenTicket? TicketOf(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0 || lines.Any(l => !l.Contains('\t'))) return null;
        var items = new List<CustomerScreenRow>();
        var savings = new List<CustomerScreenAmount>();
        var fees = new List<CustomerScreenAmount>();
        for (var i = 0; i < lines.Count - 1; i++)
        {
            var (label, amount) = Split(lines[i]);
            if (amount.StartsWith('−') || amount.StartsWith('-')) savings.Add(new(label, amount));
            else if (label.StartsWith("+ ", StringComparison.Ordinal)) fees.Add(new(label[2..], amount));
            else
            {
                var times = label.IndexOf("× ", StringComparison.Ordinal);
                items.Add(times > 0 && label[..times].All(char.IsAsciiDigit)
                    ? new CustomerScreenRow(label[..(times + 2)], label[(times + 2)..], amount)
                    : new CustomerScreenRow("", label, amount));
            }
        }
        var (totalLabel, total) = Split(lines[^1]);
        return new CustomerScreenTicket(items, savings, fees, [], "", new CustomerScreenAmount(totalLabel, total));
    }

    private static (string Label, string Amount) Split(string line)
    {
        var tab = line.LastIndexOf('\t');
        return (line[..tab].Trim(), line[(tab + 1)..].Trim());
    }
}

/// <summary>
/// Что показать покупателю: строки чека (или разобранный чек), идёт ли оплата (<see cref="Input"/>) или ввод данных
/// покупателем (<see cref="Fields"/>), настройка сайта и место. <see cref="Frozen"/> — экран держит то, что на нём.
/// </summary>
public sealed record CustomerScreenInput(
    IReadOnlyList<string> Lines,
    bool Input,
    bool Fields,
    CustomerScreenSiteSource? Site,
    string? WorkspaceId,
    string? PlaceName,
    string? Locale,
    string? LogoUrl,
    CustomerScreenTicket? Ticket,
    bool Frozen = false)
{
    public static readonly CustomerScreenInput Idle = Of([], false, false, null, null, null, null, null);

    public static CustomerScreenInput Of(IReadOnlyList<string> lines, bool input, bool fields, CustomerScreenSiteSource? site,
        string? workspaceId, string? placeName, string? locale, string? logoUrl, CustomerScreenTicket? ticket = null) =>
        new(lines, input, fields, site, workspaceId, placeName, locale, logoUrl, ticket ?? CustomerDisplay.TicketOf(lines));
}

/// <summary>
/// Фаза экрана покупателя: пусто — заставка, чек — «ticket», оплата — «payment»; когда после оплаты чек ушёл,
/// на заданное время — «thanks», потом снова заставка.
/// </summary>
public sealed class CustomerScreenStage
{
    public string Phase { get; private set; } = "idle";

    /// <summary>До какого времени держать благодарность; null — её нет.</summary>
    public DateTimeOffset? ThanksUntil { get; private set; }

    public void Next(CustomerScreenInput input, bool thanksOn, int thanksSeconds, DateTimeOffset now)
    {
        if (input.Frozen) return;
        if (input.Lines.Count > 0 || input.Ticket is { Items.Count: > 0 })
        {
            Phase = input.Input || input.Fields ? "payment" : "ticket";
            ThanksUntil = null;
            return;
        }
        if (Phase == "payment" && thanksOn && thanksSeconds > 0)
        {
            Phase = "thanks";
            ThanksUntil = now.AddSeconds(thanksSeconds);
            return;
        }
        // Пустой вход во время благодарности её не обрывает: срок доводит Tick.
        if (Phase == "thanks" && ThanksUntil > now) return;
        Phase = "idle";
        ThanksUntil = null;
    }

    /// <summary>Срок благодарности вышел — заставка; true, если фаза сменилась.</summary>
    public bool Tick(DateTimeOffset now)
    {
        if (Phase != "thanks" || ThanksUntil is not { } until || until > now) return false;
        Phase = "idle";
        ThanksUntil = null;
        return true;
    }
}

/// <summary>Тексты экрана покупателя на его языке.</summary>
public sealed record CustomerScreenTexts(string Thanks, string Saved, string ToPay)
{
    private static readonly CustomerScreenTexts Ru = new("Спасибо!", "Вы сэкономили {amount}", "К оплате");
    private static readonly CustomerScreenTexts En = new("Thank you!", "You saved {amount}", "To pay");

    public static CustomerScreenTexts For(string? locale) =>
        locale is not null && locale.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    public string SavedLine(string amount) => Saved.Replace("{amount}", amount);
}
