namespace Garvora.Pos.Catalog;

/// <summary>
/// Правила раскладки экрана заказа по окну: где чек и какой ширины, насколько подробна шапка чека, какие кнопки
/// полосы меню остаются со значком, как переносятся ряды шапки и нижний ряд чека.
/// </summary>
public static class PosWebLayouts
{
    /// <summary>Меню уже этого (dip) — чек сбоку не ставится.</summary>
    public const double MenuMin = 360;
    /// <summary>Чек сбоку не уже и не шире этого (dip).</summary>
    public const double TicketMin = 320, TicketMax = 460;
    /// <summary>Запас ширины, в котором прежнее размещение держится (чтобы чек не прыгал у порога).</summary>
    private const double Hysteresis = 24;

    /// <summary>Класс окна: без сенсора и от 1024 — компьютер; уже 600 (или малый экран уже 720) — телефон; уже 1000 — узкий планшет.</summary>
    public static PosWebLayoutKind KindOf(double width, PosWebLayoutEnv env) =>
        !env.Touch && width >= 1024 ? PosWebLayoutKind.Desktop
        : width < 600 || (env.SizeClass == "small" && width < 720) ? PosWebLayoutKind.Phone
        : width < 1000 ? PosWebLayoutKind.TabletNarrow
        : PosWebLayoutKind.TabletWide;

    /// <summary>
    /// Раскладка для окна <paramref name="w"/>×<paramref name="h"/> (до замера — по экрану из <paramref name="env"/>).
    /// Заданное размещение берётся, если меню рядом с чеком остаётся не уже <see cref="MenuMin"/>; иначе — по окну,
    /// и раскладка помечается как отступившая. Без заданного: на телефоне чек листом, в узком высоком окне — под меню,
    /// иначе сбоку. Прежнее размещение (<paramref name="current"/>) держится, пока окно в пределах запаса от порога.
    /// </summary>
    public static PosTakingLayout ForTaking(PosTakingGeometry geometry, double w, double h, PosWebLayoutEnv env,
        PosTicketPlacement? current)
    {
        if (w <= 0) w = env.Width;
        if (h <= 0) h = env.Height;
        var scale = PosTakingLayouts.TokenScale(geometry.UiScale);
        var kind = KindOf(w, env);
        var ticket = Math.Clamp(geometry.TicketWidth ?? Math.Round(w * 0.34), TicketMin, TicketMax) * (geometry.TicketWidth is null ? scale : 1);
        ticket = Math.Min(ticket, TicketMax * scale);
        bool SideFits(double slack) => w - ticket >= MenuMin * scale - slack;
        var slack = current == PosTicketPlacement.AtSide ? Hysteresis : current is not null ? -Hysteresis : 0;
        PosTicketPlacement auto =
            kind == PosWebLayoutKind.Phone ? PosTicketPlacement.Below
            : SideFits(slack) && !(h > w * 1.2 && kind == PosWebLayoutKind.TabletNarrow) ? PosTicketPlacement.AtSide
            : h >= 560 ? PosTicketPlacement.OnTop
            : PosTicketPlacement.Below;
        var placement = auto;
        var fallback = false;
        if (geometry.Placement is { } wanted)
        {
            var ok = wanted switch
            {
                PosTicketPlacement.AtSide or PosTicketPlacement.Dock => kind != PosWebLayoutKind.Phone && SideFits(slack),
                PosTicketPlacement.OnTop => h >= 560,
                _ => true,
            };
            // Закреплённый у края чек раскладывается полосой сбоку.
            placement = !ok ? auto : wanted == PosTicketPlacement.Dock ? PosTicketPlacement.AtSide : wanted;
            fallback = !ok;
        }
        var side = placement is PosTicketPlacement.AtSide or PosTicketPlacement.Dock;
        var width = side ? ticket : w;
        var compact = placement != PosTicketPlacement.Below && (h < 600 || (side && ticket < 360));
        return new PosTakingLayout(kind, placement, geometry.TicketSide, width,
            placement == PosTicketPlacement.OnTop ? 0.4 : 0, side ? Math.Max(0, w - ticket - 1) : w, compact, fallback);
    }

    /// <summary>Шапка чека: сжатый чек и узкие окна — узкая; монитор и компьютер — с подробностями; иначе обычная.</summary>
    public static PosTicketHeaderDensity HeaderDensity(PosWebLayoutKind kind, bool compact, bool monitor) =>
        compact || kind is PosWebLayoutKind.Phone or PosWebLayoutKind.TabletNarrow ? PosTicketHeaderDensity.Narrow
        : monitor || kind == PosWebLayoutKind.Desktop ? PosTicketHeaderDensity.Details
        : PosTicketHeaderDensity.Regular;

    /// <summary>Гости в строке шапки: не в узкой шапке и при ширине чека от 400 (с подробностями — от 360).</summary>
    public static bool GuestsInline(PosTicketHeaderDensity density, double width) =>
        density != PosTicketHeaderDensity.Narrow && width >= (density == PosTicketHeaderDensity.Details ? 360 : 400);

    /// <summary>Состояние заказа в строке шапки — только в шапке с подробностями.</summary>
    public static bool StatusInline(PosTicketHeaderDensity density) => density == PosTicketHeaderDensity.Details;

    /// <summary>Наименьшая ширина кнопки стола в шапке: по плотности, но не больше трети ширины чека.</summary>
    public static double HeaderAnchorMin(PosTicketHeaderDensity density, double width)
    {
        var min = density switch
        {
            PosTicketHeaderDensity.Narrow => 96d,
            PosTicketHeaderDensity.Regular => 120d,
            _ => 160d,
        };
        return width > 0 ? Math.Min(min, Math.Floor(width / 3)) : min;
    }

    private static readonly IReadOnlyDictionary<string, string> BarIcons = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["newOrder"] = "＋", ["parkTicket"] = "⏸", ["clearTicket"] = "🗑", ["discount"] = "％", ["precheck"] = "🖨",
        ["stopList"] = "🛑", ["receiptsHistory"] = "🧾", ["customerLookup"] = "👤", ["switchCashier"] = "👥",
        ["openOrders"] = "📂", ["onlineOrdersOpen"] = "🛵", ["reservationsOpen"] = "📅", ["code"] = "#",
        ["qtyMultiplier"] = "×", ["moveLines"] = "⇄", ["repeatRound"] = "↻",
    };

    /// <summary>Подпись кнопки полосы меню остаётся, пока меню не уже 640; у команд без значка — всегда.</summary>
    public static bool MenuBarLabel(string id, double menuWidth) => menuWidth >= 640 || !BarIcons.ContainsKey(id);

    /// <summary>Кнопка полосы меню значком: значок команды и счётчик; без значка — подпись.</summary>
    public static string MenuBarIcon(string id, string label, int badge) =>
        BarIcons.TryGetValue(id, out var icon) ? (badge > 0 ? icon + " " + badge : icon) : label;

    /// <summary>
    /// Ряд с переносом: элементы по порядку, каждый не уже своей наименьшей ширины и не шире строки; не влезший
    /// переносится на новую строку. Растущий элемент забирает остаток своей строки.
    /// </summary>
    public static IReadOnlyList<PosFlowPlace> HeaderFlow(IReadOnlyList<PosFlowItem> items, double avail, double gap)
    {
        var places = new List<PosFlowPlace>(items.Count);
        var line = 0;
        var x = 0.0;
        var start = 0;
        for (var i = 0; i < items.Count; i++)
        {
            var width = Math.Min(Math.Max(items[i].Width, items[i].MinWidth), Math.Max(0, avail));
            if (x > 0 && x + width > avail)
            {
                Grow(start, i);
                line++;
                x = 0;
                start = i;
            }
            places.Add(new PosFlowPlace(x, width, line));
            x += width + gap;
        }
        Grow(start, items.Count);
        return places;

        void Grow(int from, int to)
        {
            var grow = Enumerable.Range(from, to - from).FirstOrDefault(k => items[k].Grow, -1);
            if (grow < 0) return;
            var end = places[to - 1].X + places[to - 1].Width;
            var extra = avail - end;
            if (extra <= 0) return;
            places[grow] = places[grow] with { Width = places[grow].Width + extra };
            for (var k = grow + 1; k < to; k++) places[k] = places[k] with { X = places[k].X + extra };
        }
    }

    /// <summary>
    /// Нижний ряд чека: «Сохранить» встаёт на последнюю строку команд, если после них помещаются он и «Оплатить»
    /// (в сжатой подписи); иначе — с начала новой строки. «Оплатить» рядом с ним, если оба помещаются, иначе — на всю
    /// ширину отдельной строкой. «Сохранить» забирает остаток строки.
    /// </summary>
    public static PosDockFlow DockFlow(double width, double lastEnd, double saveMinW, double payNarrow, double gap)
    {
        var after = lastEnd > 0 && lastEnd + gap + saveMinW + gap + payNarrow <= width;
        var x = after ? lastEnd + gap : 0;
        var beside = x + saveMinW + gap + payNarrow <= width;
        return beside
            ? new PosDockFlow(after, x, Math.Max(saveMinW, width - x - gap - payNarrow), true, payNarrow)
            : new PosDockFlow(after, x, Math.Max(0, width - x), false, width);
    }
}
