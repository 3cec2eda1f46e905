using Garvora.Device.Bridge;
using Garvora.Orders.Bill;
using Garvora.Print.Bridge;

namespace Garvora.Pos.App.Session;

/// <summary>Принтеры точки для кассы: список у моста, выбор чекового принтера этой кассы, группы точки, подписи.</summary>
public static class PosBillPrinters
{
    public static DevicePrinterPref Pref(PosSession s, string locationId) =>
        string.IsNullOrWhiteSpace(locationId) ? new() : s.Prefs.DevicePrinter(locationId);

    public static void SetPref(PosSession s, string locationId, DevicePrinterPref pref)
    {
        if (!string.IsNullOrWhiteSpace(locationId)) s.Prefs.SetDevicePrinter(locationId, pref);
    }

    public static IReadOnlyList<PrinterGroup> Groups(PosSession s, string locationId) =>
        string.IsNullOrWhiteSpace(locationId) ? [] : s.Prefs.PrinterGroupsOf(locationId);

    /// <summary>Принтеры моста, через который печатает касса (локальный, иначе по LAN); моста нет — пусто.</summary>
    public static async Task<IReadOnlyList<LocationPrinter>> ListAsync(PosSession s, string locationId, CancellationToken ct)
    {
        var link = await s.Bridge.DeviceLinkAsync(ct, false);
        if (!link.Reachable) return [];
        var reply = await link.Send("GET", "/devices", null, TimeSpan.FromSeconds(5), ct);
        return reply is BridgeHttpReply.Answered a && BridgeRoster.Parse(a.Status, a.Body) is BridgeRoster.Ok ok
            ? ok.Devices.Where(d => d.Role == "printer")
                .Select(d => new LocationPrinter(new PrinterTarget(d.Id, link.Route, d.Name), d.Health is BridgeDeviceHealth.Ok or BridgeDeviceHealth.Degraded))
                .ToList()
            : [];
    }

    /// <summary>Принтер пречека (и копии чека, листа доставки): выбранный оператором (когда выбирали; null — по роли),
    /// иначе принтер из шаблона документа (устройство, первое устройство группы точки или ККТ — «На ККТ»), иначе
    /// чековый принтер этой кассы для точки, иначе null — по роли.</summary>
    public static PrinterTarget? PrecheckTarget(PosSession s, string locationId, bool picked, PrinterTarget? chosen, Garvora.Pos.Print.PrintDocEffective? doc)
    {
        if (picked) return chosen;
        switch (doc?.Printer)
        {
            case { Mode: "device", DeviceId: { } device } p:
                return new PrinterTarget(device, p.BridgeId, p.Name);
            case { Mode: "group", GroupId: { } group }:
                if (Groups(s, locationId).FirstOrDefault(g => g.Id == group)?.DeviceIds.FirstOrDefault() is { } first)
                    return new PrinterTarget(first, null, null);
                break;
            case { Mode: "fiscal" } p:
                return new PrinterTarget(p.DeviceId ?? "", p.BridgeId, p.Name, true);
        }
        return Pref(s, locationId).Receipt;
    }

    /// <summary>Принтер документа, как его выбирает <see cref="PrecheckTarget"/>; шаблон «Спрашивать каждый раз» (mode "ask"),
    /// когда ещё не выбирали, сначала показывает окно выбора принтера (его задаёт оболочка): выбранный (null — по роли);
    /// null вместо выбора — окно закрыто без выбора, печати нет.</summary>
    public static async Task<PrinterPick?> TargetAsync(PosSession s, string locationId, string kind, bool picked, PrinterTarget? chosen, Garvora.Pos.Print.PrintDocEffective? doc) =>
        !picked && doc?.Printer.Mode == "ask" && s.PickPrinter is { } pick ? await pick(locationId, kind)
            : new(PrecheckTarget(s, locationId, picked, chosen, doc));

    /// <summary>Имя принтера из списка моста (или сохранённое), с пометкой, если он не в сети.</summary>
    public static string Label(PrinterTarget target, IReadOnlyList<LocationPrinter>? available, string offline)
    {
        var known = available?.FirstOrDefault(p => PrinterGroups.SamePrinter(p.Target, target));
        var name = known?.Name ?? target.Name ?? target.DeviceId;
        return known is { Online: false } ? name + " · " + offline : name;
    }
}
