namespace Garvora.Pos.Taking;

/// <summary>Чей открытый счёт на общем терминале: свой (None), другого официанта, но смотрит не официант (Lead),
/// другого официанта у официанта (Gate — менять только с PIN старшего).</summary>
public enum PosForeignVerdict { None, Lead, Gate }

/// <summary>Доступ к чужому счёту: открыт (Open), спросить PIN (Ask), кассир сам вправе открыть (Verified),
/// PIN не дан (Locked).</summary>
public enum PosForeignAccess { Open, Ask, Verified, Locked }

/// <summary>Кто подходит к счёту: учётная запись и официант ли он по базовой роли.</summary>
public sealed record PosForeignApproach(string? Sub, bool Waiter);

/// <summary>Правила чужого счёта на общем терминале.</summary>
public static class PosForeignTable
{
    /// <summary>Подход кассира: базовая роль — часть до «:» или «/» («waiter:senior» — официант).</summary>
    public static PosForeignApproach ApproachWaiter(string? sub, string? role)
    {
        var baseRole = (role ?? "").Split(':', '/')[0].Trim();
        return new PosForeignApproach(sub, string.Equals(baseRole, "waiter", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Чей счёт: без общего терминала, без официанта счёта или свой — None; чужой у официанта — Gate; чужой у
    /// прочих ролей — Lead.
    /// </summary>
    public static PosForeignVerdict Verdict(bool sharedTerminal, string? ownerSub, PosForeignApproach who)
    {
        if (!sharedTerminal || string.IsNullOrEmpty(ownerSub) || string.Equals(ownerSub, who.Sub, StringComparison.Ordinal))
            return PosForeignVerdict.None;
        return who.Waiter ? PosForeignVerdict.Gate : PosForeignVerdict.Lead;
    }

    /// <summary>
    /// Доступ: не Gate или PIN уже дан — Open; кассир сам вправе одобрять — Verified (открывает кнопкой); PIN не дан —
    /// Locked; иначе Ask.
    /// </summary>
    public static PosForeignAccess Access(PosForeignVerdict verdict, bool granted, bool refused, bool canApprove) =>
        verdict != PosForeignVerdict.Gate || granted ? PosForeignAccess.Open
        : canApprove ? PosForeignAccess.Verified
        : refused ? PosForeignAccess.Locked
        : PosForeignAccess.Ask;

    /// <summary>Подставляет официанта счёта в {waiter}; без имени — «—».</summary>
    public static string Fill(string template, string? waiter) =>
        template.Replace("{waiter}", string.IsNullOrWhiteSpace(waiter) ? "—" : waiter.Trim(), StringComparison.Ordinal);
}
