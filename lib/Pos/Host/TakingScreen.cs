using Garvora.Core.Money;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Host;

/// <summary>Правила экрана приёма заказа, которые считаются из его состояния: что можно нажать, что показать.</summary>
public static partial class TakingScreen
{
    /// <summary>Сколько держится «отменить» после удаления строки.</summary>
    public static readonly TimeSpan UndoWindow = TimeSpan.FromSeconds(5);
    /// <summary>Пауза набора в поиске, после которой ищется.</summary>
    public static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(250);

    /// <summary>Отправить можно новые строки и строки счёта, которых кухня не видела; черновик дополнения — и без них (заметки, гости),
    /// сохранённый счёт — с изменённой скидкой на чек или купоном.</summary>
    public static bool CanSubmit(TakingUi ui) =>
        ui.Active && ui.Location is not null && !ui.Loading
        && (ui.Lines.Count > 0 || (ui.TargetOrder is not null && (ui.DraftMode || ui.CheckDiscountUnsaved || ui.SentLines.Any(l => l.WorkflowStatus is null))));

    /// <summary>К оплате — чек, где есть что оплачивать.</summary>
    public static bool CanPay(TakingUi ui) =>
        ui.Active && ui.Location is not null && !ui.Submitting && ui.AllLines.Any(l => !l.IsCompanion) && ui.Total > 0;

    /// <summary>Лист чека открывается, когда в нём есть строки, а с заметками к заказу — и пустым.</summary>
    public static bool CanOpenTicket(TakingUi ui, bool orderNotes) =>
        ui.Lines.Count > 0 || ui.SentLines.Count > 0 || (orderNotes && ui.Active);

    /// <summary>Цена при оплате наличными со скидкой точки; null — скидки нет.</summary>
    public static double? CashPrice(double subtotal, double cashDiscountPercent) =>
        cashDiscountPercent > 0 && subtotal > 0
            ? MoneyMath.Round(subtotal * (1 - Math.Min(cashDiscountPercent, 100) / 100))
            : null;

    /// <summary>Гостей на одного меньше; с одного — «не задано».</summary>
    public static int? GuestsMinus(int? guests) => guests is > 1 ? guests - 1 : null;

    public static int GuestsPlus(int? guests) => (guests ?? 0) + 1;

    /// <summary>Кнопка периодов меню в шапке: точка выбрана и меню загружено (лист сам скажет, если периодов нет).</summary>
    public static bool ShowsMenuPeriod(TakingUi ui) => ui.Location is not null && ui.Active;

    /// <summary>Товар нельзя продать: он в стоп-листе.</summary>
    public static bool IsDisabled(CdnMenuItem item) => item.Stoplist;

    /// <summary>То же для чека: ещё и вне текущего периода меню, и когда экран занят отправкой или меню не загружено.</summary>
    public static bool IsDisabled(CdnMenuItem item, TakingUi ui) => IsDisabled(item) || item.OffPeriod || !ui.Active || ui.Submitting;

    /// <summary>Товар без выбора: ни вариантов, ни добавок, ни модификаторов.</summary>
    public static bool IsPlain(CdnMenuItem item) =>
        item.VariantGroups.Count == 0 && item.Addons.Count == 0 && item.Modifiers.All(g => g.Options.Count == 0);

    /// <summary>Количество в чеке по товарам.</summary>
    public static IReadOnlyDictionary<string, double> QtyByItem(IEnumerable<TicketLine> lines) =>
        lines.Where(l => !l.IsCompanion).GroupBy(l => l.ItemId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity), StringComparer.Ordinal);

    /// <summary>Позиций в чеке: штуки, весовая строка — одна позиция.</summary>
    public static int TicketCount(IEnumerable<TicketLine> lines) =>
        (int)lines.Where(l => !l.IsCompanion).Sum(l => l.SoldByWeight ? 1 : Math.Ceiling(l.Quantity));

    public static int SentCount(IEnumerable<TicketLine> lines) =>
        TicketCount(lines.Where(l => l.WorkflowStatus is not ("cancelled" or "rejected")));

    /// <summary>Строка, которую убавляет «−» на плитке товара: последняя штучная строка этого товара.</summary>
    public static string? MinusLineId(IReadOnlyList<TicketLine> lines, string itemId) =>
        lines.LastOrDefault(l => l.ItemId == itemId && !l.IsCompanion && !l.SoldByWeight)?.LineId;

    /// <summary>Заголовок чека: новый заказ, дополнение заказа или черновик дополнения с номером.</summary>
    public static string Title(TakingUi ui, string newOrder, string addItems, Func<int, string> draftAppend) =>
        ui.TargetOrder is not { } order ? newOrder
        : ui.DraftMode && order.OrderNumber > 0 ? draftAppend(order.OrderNumber)
        : addItems;

    public static string OrderTypeValue(TakingUi ui) => ui.OrderType;

    /// <summary>Буквы на плитке без фото: первые буквы двух первых слов названия.</summary>
    public static string Monogram(string name) =>
        string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => char.IsLetterOrDigit(w[0]))
            .Take(2).Select(w => char.ToUpperInvariant(w[0])));

    private static readonly uint[] Placeholders =
        [0xFFE57373, 0xFFF06292, 0xFFBA68C8, 0xFF7986CB, 0xFF4FC3F7, 0xFF4DB6AC, 0xFF81C784, 0xFFFFB74D, 0xFFA1887F, 0xFF90A4AE];

    /// <summary>Цвет плитки без фото: один и тот же для одного товара.</summary>
    public static uint PlaceholderArgb(string id)
    {
        uint h = 2166136261;
        foreach (var c in id) h = (h ^ c) * 16777619;
        return Placeholders[h % (uint)Placeholders.Length];
    }

    /// <summary>
    /// Что показать в меню. Поиск (непустой <paramref name="query"/>) показывает все категории с подходящими товарами
    /// (по названию или, с индексом, по описанию и кодам). Иначе: «лента» — всё меню с заголовками; «уровни» — плитки
    /// детей уровня и товары выбранной категории (на верхнем уровне — только плитки); «полоса» — выбранная категория
    /// (без выбора — всё меню). Выбранной категории, которой больше нет, не остаётся: выбор сбрасывается.
    /// </summary>
    public static TakingMenuArea Compute(TakingUi ui, PosCategoryNavMode mode, string? activeId, bool subtree, string? query,
        IReadOnlyDictionary<string, string>? searchIndex)
    {
        var all = ui.CategoryNodes.Concat(ui.Categories).ToList();
        var nav = new CategoryNav(all);
        var tree = new CategoryTree(all.Where(c => c.ParentId is not null)
            .GroupBy(c => c.Id, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().ParentId!, StringComparer.Ordinal));
        var active = activeId is { Length: > 0 } id && nav.ById.ContainsKey(id) ? id : "";
        var sub = subtree && active != "" && nav.HasChildren(active);
        var nested = all.Any(c => c.ParentId is not null);
        var level = nav.LevelIdFor(tree, active);
        var strip = mode == PosCategoryNavMode.Strip ? nested ? CategoryStripKind.Levels : CategoryStripKind.Flat : CategoryStripKind.None;

        var words = (query ?? "").Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0)
        {
            bool Hit(CdnMenuItem i)
            {
                var text = searchIndex?.GetValueOrDefault(i.Id) ?? i.Name.ToLowerInvariant();
                return words.All(w => text.Contains(w, StringComparison.Ordinal));
            }
            var found = ui.Categories.Select(c => c with { Items = c.Items.Where(Hit).ToList() }).Where(c => c.Items.Count > 0).ToList();
            return new TakingMenuArea(active, sub, found, true, nav, tree, new DrillLevel(false, [], null), strip, false, active);
        }

        IReadOnlyList<CdnCategory> shown;
        DrillLevel drill = new(false, [], null);
        switch (mode)
        {
            case PosCategoryNavMode.Mega:
                shown = nav.Leaves("");
                return new TakingMenuArea(active, sub, shown, true, nav, tree, drill, strip, false, active);
            case PosCategoryNavMode.Drill:
                // Плитки детей показываются, пока выбранная категория — узел без «всех».
                var kids = sub ? [] : nav.Children(level == active ? active : level);
                shown = active == "" ? [] : sub ? nav.Leaves(active) : nav.HasChildren(active) ? [] : nav.Leaves(active);
                drill = new DrillLevel(active != "", kids, kids.Count > 0 && !sub ? nav.SubtreeCount(level) : null);
                return new TakingMenuArea(active, sub, shown, sub, nav, tree, drill, strip, active != "", active);
            default:
                shown = active == "" ? nav.Leaves("") : nav.Leaves(active);
                return new TakingMenuArea(active, sub, shown, active == "" || sub || shown.Count > 1, nav, tree, drill, strip, false, active);
        }
    }

    /// <summary>На уровень выше: из «всех» ветви — к самой категории, иначе к родителю.</summary>
    public static (string Id, bool Subtree) DrillUp(TakingMenuArea area) =>
        area.SubtreeOn ? (area.ActiveId, false) : (area.Tree.ParentOrRoot(area.ActiveId), false);

    /// <summary>Уровень над уровнем полосы.</summary>
    public static string StripUp(TakingMenuArea area) =>
        area.Tree.ParentOrRoot(area.Nav.LevelIdFor(area.Tree, area.ActiveId));

    /// <summary>Текст поиска каждого товара (строчными): название, а с <paramref name="withDetails"/> — ещё описание,
    /// штрихкод и код.</summary>
    public static IReadOnlyDictionary<string, string> SearchIndex(TakingUi ui, bool withDetails)
    {
        var index = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in ui.Categories.SelectMany(c => c.Items))
        {
            if (index.ContainsKey(item.Id)) continue;
            var parts = withDetails ? new[] { item.Name, item.Description, item.Barcode, item.PosCode } : [item.Name];
            index[item.Id] = string.Join(' ', parts.Where(p => !string.IsNullOrWhiteSpace(p))).ToLowerInvariant();
        }
        return index;
    }

    /// <summary>Со столами чек уходит на кухню без оплаты; у стойки отправка — это оплата.</summary>
    public static bool SendsWithoutPay(TakingUi ui, PosServiceMode mode) => mode == PosServiceMode.Table;

    /// <summary>
    /// Что делает главная кнопка: у стойки — к оплате; со столами — отправить новые строки сохранённого счёта
    /// (с их числом), отправить новый чек, а без новых строк у сохранённого счёта — оплатить его.
    /// </summary>
    public static SubmitKind SubmitKindOf(TakingUi ui, PosServiceMode mode) =>
        !SendsWithoutPay(ui, mode) ? SubmitKind.Charge
        : ui.TargetOrder is null ? SubmitKind.SendNew
        : ui.NewCount > 0 ? SubmitKind.New
        : SubmitKind.Pay;

    /// <summary>Кнопка оплаты рядом с отправкой — со столами, когда есть что оплачивать.</summary>
    public static bool ShowsPayButton(TakingUi ui, PosServiceMode mode) => SendsWithoutPay(ui, mode) && CanPay(ui);

    /// <summary>Полоса гостей — со столами.</summary>
    public static bool GuestBarOn(TakingUi ui, TakingScreenOptions o, PosServiceMode mode) =>
        o.Guests && mode == PosServiceMode.Table && ui.Active;

    public static bool GuestCountOn(TakingUi ui, TakingScreenOptions o, PosServiceMode mode) => GuestBarOn(ui, o, mode);

    /// <summary>Гость у строки показывается, когда гостей больше одного.</summary>
    public static bool LineGuestOn(TakingUi ui, TakingScreenOptions o) => o.Guests && ui.GuestBarCount > 1;

    public static bool OrderTypeOn(TakingUi ui, TakingScreenOptions o) => o.OrderType && ui.TargetOrder is null;

    public static bool ShowSentGuest(TakingUi ui) => ui.SentLines.Any(l => l.GuestNo is > 0);
}

/// <summary>Что делает главная кнопка чека.</summary>
public enum SubmitKind
{
    SendNew,
    New,
    Charge,
    Pay,
    MarkReady,
    SentToCourier,
}
