using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Display;

/// <summary>Монитор, как его видит касса: id (имя выхода), место и размер в пикселях, основной ли, сенсорный ли.</summary>
public sealed record PosMonitor(string Id, int X, int Y, int Width, int Height, bool Primary, bool Touch);

/// <summary>Где экран покупателя и почему.</summary>
public enum CustomerScreenState
{
    /// <summary>Нет второго монитора, куда его поставить.</summary>
    NoExtendedMonitor,
    /// <summary>Показан на мониторе.</summary>
    Active,
    /// <summary>Работает отдельный процесс экрана покупателя.</summary>
    Standalone,
    /// <summary>Выключен на кассе.</summary>
    Off,
    /// <summary>Мониторы зеркалят одну картинку.</summary>
    Mirrored,
    /// <summary>Выключен настройкой сайта.</summary>
    Disabled,
}

/// <summary>Подсказка над кассой про экран покупателя.</summary>
public enum CustomerScreenNotice
{
    None,
    /// <summary>Экран покупателя впервые встал на монитор: какой это и не поменять ли.</summary>
    HintCounterFacing,
    /// <summary>Мониторы зеркалят — предложить расширить через xrandr.</summary>
    ExtendX11,
}

/// <summary>Тексты пробного чека: итог, обслуживание, чаевые и шаблон скидки ({label}, {percent}).</summary>
public sealed record TestReceiptLabels(string Total, string Service, string Tip, string Discount);

/// <summary>Правила экрана покупателя: выбор монитора, зеркало и расширение через xrandr, нумерация, пробный чек.</summary>
public static class CustomerScreen
{
    /// <summary>Выход xrandr: имя, подключён ли, и где показывает (null — выключен).</summary>
    public sealed record XrandrOutput(string Name, bool Connected, bool Primary, int? X, int? Y, int? Width, int? Height);

    /// <summary>Встроенная панель ноутбука или моноблока.</summary>
    public static bool IsInternalPanel(string id) =>
        id.StartsWith("eDP", StringComparison.OrdinalIgnoreCase) || id.StartsWith("LVDS", StringComparison.OrdinalIgnoreCase)
        || id.StartsWith("DSI", StringComparison.OrdinalIgnoreCase);

    public static PosMonitor? MonitorAt(IReadOnlyList<PosMonitor> all, int x, int y) =>
        all.FirstOrDefault(m => x >= m.X && x < m.X + m.Width && y >= m.Y && y < m.Y + m.Height);

    /// <summary>Монитор кассы: выбранный руками, иначе единственный сенсорный среди нескольких.</summary>
    public static PosMonitor? PosHome(IReadOnlyList<PosMonitor> all, string? chosen)
    {
        if (chosen is not null && all.FirstOrDefault(m => SameId(m.Id, chosen)) is { } picked) return picked;
        var touch = all.Where(m => m.Touch).ToList();
        return all.Count > 1 && touch.Count == 1 ? touch[0] : null;
    }

    /// <summary>Куда можно поставить экран покупателя: не монитор кассы и не сенсорный (за сенсорным работает кассир).</summary>
    public static IReadOnlyList<PosMonitor> Candidates(IReadOnlyList<PosMonitor> all, string? posId)
    {
        var pos = posId ?? all.FirstOrDefault(m => m.Primary)?.Id ?? all.FirstOrDefault()?.Id;
        return all.Where(m => !SameId(m.Id, pos) && !m.Touch).ToList();
    }

    /// <summary>
    /// Монитор экрана покупателя: выключен, отдельный процесс или зеркало — никакого; иначе выбранный руками
    /// из годных, а без выбора — самый большой годный.
    /// </summary>
    public static (PosMonitor? Target, CustomerScreenState State) Pick(IReadOnlyList<PosMonitor> all, string? posId,
        bool enabled, string? chosen, bool standaloneRunning, bool mirrored)
    {
        if (!enabled) return (null, CustomerScreenState.Off);
        if (standaloneRunning) return (null, CustomerScreenState.Standalone);
        if (mirrored) return (null, CustomerScreenState.Mirrored);
        var usable = Candidates(all, posId);
        if (usable.Count == 0) return (null, CustomerScreenState.NoExtendedMonitor);
        var target = usable.FirstOrDefault(m => chosen is not null && SameId(m.Id, chosen))
            ?? usable.OrderByDescending(m => (long)m.Width * m.Height).ThenBy(m => m.X).First();
        return (target, CustomerScreenState.Active);
    }

    /// <summary>Подсказку показывают один раз — когда экран впервые встал на монитор.</summary>
    public static bool ShouldHint(CustomerScreenState state, bool shown) => state == CustomerScreenState.Active && !shown;

    public static bool ShouldOfferExtend(CustomerScreenState state, bool dismissed) =>
        state == CustomerScreenState.Mirrored && !dismissed;

    /// <summary>Поменять местами: касса уходит на монитор покупателя и наоборот.</summary>
    public static (PosMonitor PosHome, PosMonitor Customer)? Swap(IReadOnlyList<PosMonitor> all, string? posId, string? customerId)
    {
        var pos = all.FirstOrDefault(m => SameId(m.Id, posId));
        var customer = all.FirstOrDefault(m => SameId(m.Id, customerId));
        if (pos is null || customer is null || pos == customer) return null;
        return (customer, pos);
    }

    /// <summary>Номер монитора для людей: слева направо, сверху вниз, с единицы.</summary>
    public static int Number(IReadOnlyList<PosMonitor> all, PosMonitor m)
    {
        var ordered = all.OrderBy(x => x.X).ThenBy(x => x.Y).ToList();
        return ordered.FindIndex(x => SameId(x.Id, m.Id)) + 1;
    }

    public static IEnumerable<(PosMonitor Monitor, int Number)> Identify(IReadOnlyList<PosMonitor> all) =>
        all.Select(m => (m, Number(all, m)));

    /// <summary>Масштаб текста от высоты окна: 1 на 1080 точках, в пределах 0,5…2,5.</summary>
    public static double Scale(double height) => height <= 0 ? 1 : Math.Clamp(height / 1080.0, 0.5, 2.5);

    private static readonly Regex XrandrLine = new(
        @"^(?<name>\S+) (?<state>connected|disconnected)(?<primary> primary)?(?: (?<w>\d+)x(?<h>\d+)\+(?<x>\d+)\+(?<y>\d+))?",
        RegexOptions.CultureInvariant);

    /// <summary>Выходы из вывода <c>xrandr --query</c>.</summary>
    public static IReadOnlyList<XrandrOutput> ParseXrandr(string output)
    {
        var list = new List<XrandrOutput>();
        foreach (var line in output.Split('\n'))
        {
            var m = XrandrLine.Match(line.TrimEnd());
            if (!m.Success) continue;
            int? N(string g) => m.Groups[g].Success ? int.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture) : null;
            list.Add(new XrandrOutput(m.Groups["name"].Value, m.Groups["state"].Value == "connected",
                m.Groups["primary"].Success, N("x"), N("y"), N("w"), N("h")));
        }
        return list;
    }

    private static readonly Regex XrandrMm = new(@"^(?<name>\S+) connected.*?\) (?<w>\d+)mm x (?<h>\d+)mm", RegexOptions.CultureInvariant);

    /// <summary>Физический размер подключённых выходов (мм) из вывода <c>xrandr --query</c>; нулевые размеры пропускаются.</summary>
    public static IReadOnlyDictionary<string, (double WidthMm, double HeightMm)> ParseXrandrMm(string output)
    {
        var map = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in output.Split('\n'))
        {
            var m = XrandrMm.Match(line.TrimEnd());
            if (!m.Success) continue;
            var w = double.Parse(m.Groups["w"].Value, CultureInfo.InvariantCulture);
            var h = double.Parse(m.Groups["h"].Value, CultureInfo.InvariantCulture);
            if (w > 0 && h > 0) map[m.Groups["name"].Value] = (w, h);
        }
        return map;
    }

    /// <summary>Зеркало: два и больше включённых выхода показывают одно и то же место.</summary>
    public static bool XrandrMirrored(IReadOnlyList<XrandrOutput> outputs)
    {
        var on = outputs.Where(o => o.Connected && o.X is not null).ToList();
        return on.Count >= 2 && on.Select(o => (o.X, o.Y)).Distinct().Count() < on.Count;
    }

    /// <summary>Аргументы xrandr, чтобы второй подключённый выход встал справа от основного; null — второго нет.</summary>
    public static IReadOnlyList<string>? XrandrExtendArgs(IReadOnlyList<XrandrOutput> outputs)
    {
        var connected = outputs.Where(o => o.Connected).ToList();
        if (connected.Count < 2) return null;
        var main = connected.FirstOrDefault(o => o.Primary) ?? connected[0];
        var args = new List<string> { "--output", main.Name, "--auto" };
        var left = main.Name;
        foreach (var o in connected.Where(o => o != main))
        {
            args.AddRange(["--output", o.Name, "--auto", "--right-of", left]);
            left = o.Name;
        }
        return args;
    }

    /// <summary>Пробный чек: три позиции, скидка, обслуживание, чаевые и итог — строками для экрана покупателя.</summary>
    public static IReadOnlyList<string> TestReceipt(string itemTemplate, string currency, TestReceiptLabels labels)
    {
        decimal[] prices = [150m, 230m, 90m];
        var lines = new List<string>();
        for (var i = 0; i < prices.Length; i++)
            lines.Add($"1× {itemTemplate.Replace("{n}", (i + 1).ToString(CultureInfo.InvariantCulture))}\t{Money(prices[i], currency)}");
        var sum = prices.Sum();
        var discount = Math.Round(sum * 0.10m, 2);
        lines.Add($"{labels.Discount.Replace("{label}", "Test").Replace("{percent}", "10")}\t−{Money(discount, currency)}");
        var service = Math.Round((sum - discount) * 0.05m, 2);
        lines.Add($"+ {labels.Service}\t{Money(service, currency)}");
        lines.Add($"+ {labels.Tip}\t{Money(20m, currency)}");
        lines.Add($"{labels.Total}\t{Money(sum - discount + service + 20m, currency)}");
        return lines;
    }

    private static string Money(decimal amount, string currency) =>
        amount.ToString("N2", CultureInfo.CurrentCulture) + (currency.Length > 0 ? " " + currency : "");

    private static bool SameId(string? a, string? b) => a is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
