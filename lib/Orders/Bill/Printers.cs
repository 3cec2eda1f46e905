namespace Garvora.Orders.Bill;

/// <summary>Принтер как адрес печати: устройство моста (id), мост, имя для людей; Fiscal — лента ККТ (id пуст — ККТ,
/// какая ответит на мосту).</summary>
public sealed record PrinterTarget(string DeviceId, string? BridgeId, string? Name, bool Fiscal = false);

/// <summary>Принтер точки, каким его видит мост сейчас.</summary>
public sealed record LocationPrinter(PrinterTarget Target, bool Online)
{
    public string DeviceId => Target.DeviceId;
    public string? BridgeId => Target.BridgeId;
    public string Name => Target.Name ?? Target.DeviceId;
}

/// <summary>Группа принтеров точки (например, «бар»): печать идёт на первый доступный из группы.</summary>
public sealed record PrinterGroup(string Id, string Name, IReadOnlyList<string> DeviceIds);

/// <summary>Выбор чекового принтера этой кассы для точки: свой принтер (null — по умолчанию точки) и спрашивать ли
/// принтер при печати пречека.</summary>
public sealed record DevicePrinterPref(PrinterTarget? Receipt = null, bool AskOnPrecheck = false);

/// <summary>Выбор принтера на один документ; Target null — печать по роли, как настроено.</summary>
public sealed record PrinterPick(PrinterTarget? Target);

public enum PrinterChoiceKind { Device, Group, Other }

/// <summary>Раздел выбора принтера: принтер этой кассы, группа, остальные.</summary>
public sealed record PrinterSection(string Title, PrinterChoiceKind Kind, string? GroupId, IReadOnlyList<PrinterTarget> Printers);

/// <summary>Разделы выбора принтера.</summary>
public static class PrinterGroups
{
    public static bool SamePrinter(PrinterTarget? a, PrinterTarget? b) =>
        a is not null && b is not null && a.DeviceId == b.DeviceId && (a.BridgeId is null || b.BridgeId is null || a.BridgeId == b.BridgeId);

    /// <summary>Сначала принтер этой кассы (если выбран), затем группы (их принтеры, что есть), затем прочие; пустые
    /// разделы не показываются, принтер — только в одном разделе.</summary>
    public static IReadOnlyList<PrinterSection> Sections(DevicePrinterPref pref, IReadOnlyList<PrinterGroup>? groups,
        IReadOnlyList<PrinterTarget> available, string deviceTitle, string othersTitle)
    {
        var sections = new List<PrinterSection>();
        var used = new List<PrinterTarget>();
        if (pref.Receipt is { } own)
        {
            var mine = available.FirstOrDefault(p => SamePrinter(p, own)) ?? own;
            sections.Add(new PrinterSection(deviceTitle, PrinterChoiceKind.Device, null, [mine]));
            used.Add(mine);
        }
        foreach (var g in groups ?? [])
        {
            var members = available.Where(p => g.DeviceIds.Contains(p.DeviceId) && !used.Any(u => SamePrinter(u, p))).ToList();
            if (members.Count == 0) continue;
            sections.Add(new PrinterSection(g.Name, PrinterChoiceKind.Group, g.Id, members));
            used.AddRange(members);
        }
        var rest = available.Where(p => !used.Any(u => SamePrinter(u, p))).ToList();
        if (rest.Count > 0) sections.Add(new PrinterSection(othersTitle, PrinterChoiceKind.Other, null, rest));
        return sections;
    }
}

/// <summary>Слова выбора принтера.</summary>
public sealed record PosPrintRoutingTexts(string PickTitle, string PickHint, string PickByRole, string PickDevice, string PickOthers,
    string PickLoading, string NoPrinters, string Offline, string DeviceTitle, string DeviceHint, string DeviceByRole,
    string AskOnPrecheck, string AskOnPrecheckHint, string PrecheckTo)
{
    public static PosPrintRoutingTexts For(string? locale) => locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
        ? new("Printer", "Pick where this paper goes.", "As configured", "This register", "Other printers", "Looking for printers…",
            "No printers on the bridge", "offline", "Receipt printer", "Receipts of this register go to this printer; other papers follow their settings.",
            "Location default", "Ask for the printer on a pre-check", "The pick opens on every pre-check print.", "Bill to a printer…")
        : new("Принтер", "Куда напечатать этот документ.", "Как настроено", "Эта касса", "Другие принтеры", "Ищем принтеры…",
            "У моста нет принтеров", "не в сети", "Чековый принтер", "Чеки этой кассы идут на этот принтер; прочие документы — по своим настройкам.",
            "По умолчанию точки", "Спрашивать принтер при пречеке", "Выбор принтера открывается при каждой печати пречека.", "Счёт на принтер…");
}
