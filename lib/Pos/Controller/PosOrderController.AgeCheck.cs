using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Проверка возраста: товары с возрастом из меню или настроек точки спрашивают подтверждение; чек с
/// неподтверждёнными такими строками не сохраняется (вопрос задаётся снова).</summary>
public sealed partial class PosOrderController
{
    /// <summary>Настройки проверки точки (null — проверки нет).</summary>
    public Func<string?, AgeCheckSettings>? AgeCheckSettingsOf { get; set; }

    public AgeCheckState AgeCheck { get; } = new();

    private AgeCheckSettings AgeSettingsNow => AgeCheckSettingsOf?.Invoke(Taking.Value.Location?.Id) ?? AgeCheckSettings.Off;

    /// <summary>Новые строки с возрастом, ещё не подтверждённые, и наибольший нужный возраст.</summary>
    private (int MinAge, IReadOnlyList<AgeCheckPromptLine> Lines) AgeLinesOpen()
    {
        var settings = AgeSettingsNow;
        var min = 0;
        var lines = new List<AgeCheckPromptLine>();
        foreach (var l in Taking.Value.Lines)
        {
            if (AgeCheck.IsConfirmed(l.LineId) || MenuItem(l.ItemId) is not { } item) continue;
            if (AgeCheckRules.MinAgeOf(item, settings) is not { } age) continue;
            min = Math.Max(min, age);
            lines.Add(new AgeCheckPromptLine(l.LineId, l.ToString()));
        }
        return (min, lines);
    }

    /// <summary>После изменения чека: есть неподтверждённые строки с возрастом — вопрос (если в чеке уже есть
    /// подтверждённая строка, тот же покупатель: подтверждаются сразу); нет — вопрос закрывается.</summary>
    private void CheckAge()
    {
        if (!AgeCheck.HostAttached) return;
        var (min, lines) = AgeLinesOpen();
        if (lines.Count == 0)
        {
            AgeCheck.Close();
            return;
        }
        if (Taking.Value.Lines.Any(l => AgeCheck.IsConfirmed(l.LineId)))
        {
            AgeCheck.ConfirmAlso(lines.Select(l => l.LineId));
            return;
        }
        AgeCheck.Ask(min, lines);
    }

    /// <summary>Сохранять нельзя: есть неподтверждённые строки с возрастом (вопрос задан снова).</summary>
    private bool AgeCheckHolds()
    {
        if (!AgeCheck.HostAttached) return false;
        CheckAge();
        return AgeCheck.Prompt.Value is not null;
    }

    /// <summary>Возраст подтверждён: по дате рождения ("birth_date", полных лет) или по документу ("id_checked").</summary>
    public void ConfirmAge(string method, int? years)
    {
        if (AgeCheck.Prompt.Value is not { } p) return;
        if (years is { } y && y < p.MinAge) return;
        AgeCheck.Confirm(p.Lines.Select(l => l.LineId), new AgeConfirmation(method, years, DateTimeOffset.UtcNow));
    }

    /// <summary>Отказ в продаже: строки вопроса убираются из чека.</summary>
    public void RefuseAgeSale()
    {
        if (AgeCheck.Prompt.Value is not { } p) return;
        var ids = p.Lines.Select(l => l.LineId).ToHashSet(StringComparer.Ordinal);
        Set(t => t with { Lines = t.Lines.Where(l => !ids.Contains(l.LineId)).ToList() });
        AgeCheck.Close();
        AgeCheck.Notice(AgeCheckTexts.Fill(AgeCheckTexts.For(Taking.Value.Locale).Removed, ("n", ids.Count)));
    }

    /// <summary>Подтверждение, под которое попали строки чека (последнее); null — строк с подтверждением нет.</summary>
    private AgeConfirmation? AgeConfirmationFor(IEnumerable<Garvora.Orders.Taking.TicketLine> lines) =>
        lines.Any(l => AgeCheck.IsConfirmed(l.LineId)) ? AgeCheck.Confirmations.LastOrDefault() : null;

    /// <summary>Ответ откладывается: строки остаются, чек не сохранится, пока возраст не подтверждён.</summary>
    public void AgeCheckLater() => AgeCheck.Close();
}
