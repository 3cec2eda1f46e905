using Garvora.Core.Money;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>
/// Контроллер приёма заказа: держит чек экрана (<see cref="Taking"/>), меняет его по командам экрана и отправляет
/// в облако. Экран только читает состояние и зовёт методы; все правила чека — здесь.
/// </summary>
public sealed partial class PosOrderController
{
    private readonly PosControllerServices _services;
    private readonly PosControllerOptions _options;
    private CdnMenu? _menu;
    private int _menuRev;

    public PosOrderController(PosControllerServices services, PosControllerOptions options)
    {
        _services = services;
        _options = options;
        Taking = new StateCell<TakingUi>(new TakingUi { Locale = options.Locale });
        _services.Orders.Changed += OnOrdersChanged;
    }

    public StateCell<TakingUi> Taking { get; }

    /// <summary>Загрузка меню, начатая последним <see cref="StartNewOrder"/>.</summary>
    internal Task MenuLoad { get; private set; } = Task.CompletedTask;

    private readonly object _gate = new();

    /// <summary>Меняет чек. Ответы облака приходят не на потоке экрана, поэтому изменения идут по одному.</summary>
    private void Set(Func<TakingUi, TakingUi> change)
    {
        lock (_gate) Taking.Update(t => Recount(change(t)));
    }

    private static TakingUi Recount(TakingUi t) => t with { UnsentCount = t.Lines.Count };

    /// <summary>
    /// Начинает новый чек в точке (или в точке смены, когда id не дан). Меню точки грузится заново, если точка другая.
    /// Без точки чек не начинается.
    /// </summary>
    public void StartNewOrder(TableCode? table = null, string? location = null, string? orderType = null)
    {
        var id = location ?? _services.HomeLocationId();
        if (string.IsNullOrEmpty(id))
        {
            lock (_gate) Taking.Value = new TakingUi { Locale = _options.Locale, Error = Say.NoLocation(_options.Locale) };
            return;
        }
        var info = _services.Orders.Locations.FirstOrDefault(l => l.Id == id) ?? new LocationInfo { Id = id };
        // Меню той же точки берётся прежнее, пока не сменился период меню (тогда оно перечитывается).
        var sameMenu = Taking.Value.Location?.Id == id && _menu is not null
            && !(_menu.FreshUntil is { } until && until <= DateTimeOffset.UtcNow);
        var sameTables = Taking.Value.Location?.Id == id && Taking.Value.AvailableTables.Count > 0;
        var tables = sameTables ? Taking.Value.AvailableTables : [];
        lock (_gate) Taking.Value = Recount(new TakingUi
        {
            AvailableTables = tables,
            Active = true,
            Locale = _options.Locale,
            Location = info,
            Currency = info.Currency,
            Categories = sameMenu ? Taking.Value.Categories : [],
            CategoryNodes = sameMenu ? Taking.Value.CategoryNodes : [],
            Loading = !sameMenu,
            OrderType = orderType ?? "dine-in",
            Table = table,
            View = ViewFor(id) ?? PosViewSettings.Default,
        });
        ViewLoad = LoadViewAsync(id);
        if (!sameMenu)
        {
            // Меню прежней точки не отвечает за товары новой.
            _menu = null;
            MenuLoad = LoadMenuAsync(id);
        }
        if (!sameTables && _services.Tables is { } load) _ = LoadTablesAsync(load, id);
    }

    private async Task LoadMenuAsync(string locationId)
    {
        var rev = ++_menuRev;
        try
        {
            var menu = await _services.Menu.LoadAsync(locationId, CancellationToken.None);
            if (rev != _menuRev) return;
            _menu = menu;
            var parents = menu.Categories.Select(c => c.ParentId).OfType<string>().ToHashSet(StringComparer.Ordinal);
            Set(t => t with
            {
                Categories = menu.Categories.Where(c => c.Items.Count > 0 || !parents.Contains(c.Id)).ToList(),
                CategoryNodes = menu.Categories.Where(c => c.Items.Count == 0 && parents.Contains(c.Id)).ToList(),
                Loading = false,
                MenuLoadFailed = false,
            });
            ItemCardsRev.Update(n => n + 1);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (rev != _menuRev) return;
            _options.OnError?.Invoke(e, "меню точки " + locationId);
            Set(t => t with { Loading = false, MenuLoadFailed = true });
        }
    }

    /// <summary>
    /// Открывает сохранённый заказ для дополнения: его строки (из облака) становятся отправленными, новые строки
    /// пойдут к нему. Меню точки заказа грузится, если оно другое.
    /// </summary>
    public void StartAddItems(OrderSummary order, JsonObject? patchPreorder = null)
    {
        // Стол заказа — из столов точки, пока их нет — по коду и имени, что хранит облако.
        var table = order.QrCode is not { } code ? null
            : Taking.Value.AvailableTables.FirstOrDefault(x => x.Id == code && x.LocationId == order.LocationId)
                ?? new TableCode(code, order.QrCodeName ?? code, order.LocationId, false, "", 0);
        StartNewOrder(table, order.LocationId, order.OrderType);
        Set(t => t with
        {
            TargetOrder = order,
            ScheduledFor = order.ScheduledFor,
            DraftMode = true,
            Guests = order.Guests,
            SentGuests = order.Guests,
            OrderNotes = order.Notes,
            SentNotes = order.Notes,
            TabName = order.TabName,
            SentTabName = order.TabName,
            GuestAllergy = order.GuestAllergy,
            SentGuestAllergy = order.GuestAllergy,
            Customer = order.Customer is { } c ? new PosTicketCustomer((string?)c["phone"] ?? "", (string?)c["name"]) : null,
            ManualDiscount = order.Discount is { } d ? new PosCheckDiscountRule
            {
                Type = (string?)d["type"] ?? PosCheckDiscount.Percent,
                Value = (double?)d["value"] ?? 0,
                Reason = (string?)d["reason"],
                ApprovalBySub = (string?)d["approvedBy"],
            } : null,
            // Доставка заказа — с ценой, что он сохранил: она остаётся в счёте, пока кассир её не пересчитает.
            Delivery = order.Delivery is { } dl ? new PosDeliveryDetails
            {
                Address = (string?)dl["address"] ?? "", AddressId = (string?)dl["addressId"], Notes = (string?)dl["notes"],
                PayMethod = (string?)dl["payMethod"] ?? "cash", ManualFee = (double?)dl["fee"],
            } : null,
            Loading = true,
        });
        _ = LoadSentLinesAsync(order);
    }

    private async Task LoadSentLinesAsync(OrderSummary order)
    {
        try
        {
            var lines = await _services.Orders.LinesAsync(order, CancellationToken.None);
            if (Taking.Value.TargetOrder?.OrderId != order.OrderId) return;
            await MenuLoad;
            // Купон заказа снимает то, что снял при сохранении: скидка заказа без ручной скидки на чек (по его строкам,
            // без добавленных с тех пор).
            Set(t => t with { SentLines = lines, Loading = false } is var x && order.CouponCode is { } code
                ? x with { Coupon = new Coupon.TicketCoupon(code, PosCheckDiscount.Amount, MoneyMath.Round(order.DiscountAmount - (x with { Lines = [] }).ManualDiscountAmount)) }
                : x);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _options.OnError?.Invoke(e, "строки заказа " + order.OrderId);
            if (Taking.Value.TargetOrder?.OrderId == order.OrderId)
                Set(t => t with { Loading = false, Error = Say.SubmitFailed(t.Locale) });
        }
    }

    /// <summary>Столы точки в чек; сбой — чек без списка столов (выбор стола в зале работает и так).</summary>
    private async Task LoadTablesAsync(Func<string, CancellationToken, Task<IReadOnlyList<TableCode>>> load, string locationId)
    {
        try
        {
            var tables = await load(locationId, CancellationToken.None);
            Set(t => t.Location?.Id == locationId ? t with { AvailableTables = tables } : t);
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or System.Text.Json.JsonException)
        {
            _options.OnError?.Invoke(e, "столы точки " + locationId);
        }
    }

    /// <summary>Название товара меню для превью счёта; null — товара нет в меню.</summary>
    public string? PreviewItemName(string itemId) => MenuItem(itemId)?.Name;

    /// <summary>С какими открытыми счетами точки можно объединить <paramref name="current"/>.</summary>
    public Hall.Timeline.BillMergeOptions MergeOptionsFor(OrderSummary current) =>
        Hall.Timeline.BillMergePick.For(current, OpenBills(current.LocationId), Taking.Value.AvailableTables);

    /// <summary>Повторяет загрузку меню текущей точки.</summary>
    public void RetryMenu()
    {
        if (Taking.Value.Location?.Id is { } id)
        {
            Set(t => t with { Loading = true, MenuLoadFailed = false });
            MenuLoad = LoadMenuAsync(id);
        }
    }

    public CdnMenuItem? MenuItem(string id) => _menu?.Item(id);

    /// <summary>Товар по штрихкоду или короткому коду.</summary>
    internal CdnMenuItem? ItemByCode(string code) =>
        _menu?.Items.FirstOrDefault(i => i.Barcode == code) ?? _menu?.Items.FirstOrDefault(i => i.PosCode == code);

    /// <summary>Окно, которое само ждёт скан (серийный номер, SKU): ответ не null — скан взят им.</summary>
    public Func<string, ScanFeedback?>? ScanIntercept { get; set; }

    /// <summary>Открытые счета точки (все точки, когда id не дан), старые первыми.</summary>
    public IReadOnlyList<OrderSummary> OpenBills(string? locationId) =>
        _services.Orders.Orders
            .Where(o => (locationId is null || o.LocationId == locationId) && IsOpen(o.Status))
            .OrderBy(o => o.OrderNumber)
            .ToList();

    private static bool IsOpen(string status) => status is "" or "new" or "open" or "accepted" or "cooking" or "ready";

    private void OnOrdersChanged()
    {
        // Дополняемый заказ подхватывает новый номер и статус из списка. Список меняется не на потоке экрана: проверка
        // и запись идут под замком, иначе новый чек, начатый между ними, получил бы заказ прежнего.
        lock (_gate)
            if (Taking.Value.TargetOrder is { } target
                && _services.Orders.Orders.FirstOrDefault(o => o.OrderId == target.OrderId) is { } fresh
                && fresh != target)
            {
                Set(t => t with { TargetOrder = fresh });
            }
    }

    // ---------- строки ----------------------------------------------------

    /// <summary>Нажатие на товар: товар с вариантами, добавками или модификаторами открывает окно опций, остальные
    /// сразу идут в чек одной штукой. Липкий вариант выбирает свой вариант сам (см. <see cref="Sticky"/>).</summary>
    public void OpenItemOptions(CdnMenuItem item)
    {
        if (ForeignBlocked()) return;
        if (AskWeight(item)) return;
        if (item.ComboSlots.Count > 0 && ComboAddRequested is { } combo)
        {
            combo(item);
            return;
        }
        var sticky = StickyVariantsOf(item);
        var onlyVariants = item.Addons.Count == 0 && item.Modifiers.All(g => g.Options.Count == 0);
        if (onlyVariants && sticky.Count == item.VariantGroups.Count)
        {
            AddLine(item, sticky, [], 1, false, null, false, null);
            return;
        }
        Set(t => t with { Editing = item, EditingPreset = sticky.Count > 0 ? new PosItemOptionsPreset { Variants = sticky } : null });
    }

    public void CloseItemOptions() => Set(t => t with { Editing = null, EditingPreset = null });

    /// <summary>
    /// Добавляет товар в чек. Цена единицы — цена товара (или SKU) плюс выбранные варианты, добавки и модификаторы.
    /// Такая же новая строка без заметки и скидки (тот же товар, выбор, гость) лишь получает количество.
    /// Весовой товар всегда идёт отдельной строкой с весом <paramref name="weight"/>.
    /// </summary>
    public void AddLine(CdnMenuItem item, IReadOnlyDictionary<string, string> variants, IReadOnlyList<string> addons,
        int quantity, bool soldByWeight, double? weight, bool fromScan, ScanSku? sku,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? modifiers = null,
        IReadOnlyDictionary<string, string>? prefixes = null, string? note = null)
    {
        var t = Taking.Value;
        if (!t.Active) return;
        modifiers = ModifierGroups.Compact(modifiers ?? new Dictionary<string, IReadOnlyList<string>>());
        prefixes = ModifierGroups.CompactPrefixes(item.Modifiers, modifiers, prefixes ?? new Dictionary<string, string>());
        var byWeight = soldByWeight || item.SoldByWeight == true;
        var qty = byWeight ? weight ?? quantity : Math.Max(1, quantity);
        if (qty <= 0) return;

        var variantNames = new List<string>();
        double price = sku?.Price ?? item.Price;
        foreach (var (g, v) in variants)
        {
            if (item.VariantGroups.FirstOrDefault(x => x.Id == g)?.Variants.FirstOrDefault(x => x.Id == v) is { } opt)
            {
                price += opt.Price;
                variantNames.Add(opt.Name);
            }
        }
        var optionNames = new List<string>();
        foreach (var id in addons.Distinct())
        {
            if (item.Addons.FirstOrDefault(a => a.Id == id) is { } a)
            {
                price += a.Price;
                optionNames.Add(a.Name);
            }
        }
        price += ModifierGroups.Price(item.Modifiers, modifiers, prefixes);
        foreach (var g in item.Modifiers)
        {
            foreach (var id in modifiers.GetValueOrDefault(g.Id) ?? [])
            {
                if (g.Options.FirstOrDefault(o => o.Id == id) is not { } o) continue;
                var prefix = prefixes.GetValueOrDefault(ModifierGroups.Key(g.Id, id));
                optionNames.Add(Catalog.ModifierPrefixWords.Label(o.Name, prefix, Taking.Value.Locale));
            }
        }
        if (sku?.Label is { } label) variantNames.Insert(0, label);

        var line = new TicketLine
        {
            LineId = NewLineId(),
            ItemId = item.Id,
            Name = variantNames.Count == 0 ? item.Name : item.Name + " · " + string.Join(", ", variantNames),
            Quantity = qty,
            ItemPrice = MoneyMath.Round(price),
            SoldByWeight = byWeight,
            VariantId = sku?.VariantId ?? variants.Values.FirstOrDefault(),
            Variants = new Dictionary<string, string>(variants),
            Addons = [.. addons.Distinct()],
            Modifiers = modifiers,
            Prefixes = prefixes,
            OptionNames = optionNames,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            GuestNo = t.ActiveGuestNo > 0 ? t.ActiveGuestNo : null,
        };
        var same = byWeight || line.Note is not null ? null : t.Lines.FirstOrDefault(l => SameChoice(l, line));
        Set(x => x with
        {
            Lines = same is null
                ? [.. x.Lines, line]
                : x.Lines.Select(l => l.LineId == same.LineId ? l with { Quantity = l.Quantity + line.Quantity } : l).ToList(),
            Editing = null,
            EditingPreset = null,
        });
        CheckAge();
        AskSerial();
    }

    private static bool SameChoice(TicketLine a, TicketLine b) =>
        !a.SoldByWeight && !a.IsCompanion && a.Note is null && a.LineDiscount is null && a.PriceOverride is null
        && a.ItemId == b.ItemId && a.VariantId == b.VariantId && a.ItemPrice == b.ItemPrice && a.GuestNo == b.GuestNo
        && a.Course == b.Course && a.SerialNumber == b.SerialNumber && a.OptionNames.SequenceEqual(b.OptionNames);

    private static string NewLineId() => Guid.NewGuid().ToString("N")[..12];

    private void EditLine(string lineId, Func<TicketLine, TicketLine?> change) => Set(t =>
        t with { Lines = t.Lines.Select(l => l.LineId == lineId ? change(l) : l).OfType<TicketLine>().ToList() });

    /// <summary>Меняет количество новой строки; ноль и меньше убирают её. Весовая строка так не меняется.</summary>
    public void ChangeLineQty(string lineId, int delta)
    {
        if (Taking.Value.Lines.FirstOrDefault(l => l.LineId == lineId) is not { SoldByWeight: false, IsCompanion: false } line) return;
        var qty = line.Quantity + delta;
        // Спутники комбо идут за своей строкой.
        Set(t => t with
        {
            Lines = t.Lines.Where(l => qty > 0 || (l.LineId != lineId && !IsCompanionOf(l, lineId)))
                .Select(l => l.LineId == lineId || IsCompanionOf(l, lineId) ? l with { Quantity = qty } : l).ToList(),
        });
    }

    public void RemoveLine(string lineId) =>
        Set(t => t with { Lines = t.Lines.Where(l => l.LineId != lineId && !IsCompanionOf(l, lineId)).ToList() });

    /// <summary>Возвращает убранную строку на её место (отмена удаления).</summary>
    public void RestoreLine(TicketLine line, int index) => Set(t =>
    {
        if (t.Lines.Any(l => l.LineId == line.LineId)) return t;
        var lines = t.Lines.ToList();
        lines.InsertRange(Math.Clamp(index, 0, lines.Count), [line, .. Companions(line)]);
        return t with { Lines = lines };
    });

    public void SetLineNote(string lineId, string? note) =>
        EditLine(lineId, l => l with { Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim() });

    /// <summary>Переводит строку к следующему гостю: общее → 1 → … → последний гость → общее.</summary>
    public void CycleLineGuest(string lineId)
    {
        var count = Math.Max(1, Taking.Value.GuestBarCount);
        EditLine(lineId, l => l with { GuestNo = (l.GuestNo ?? 0) >= count ? null : (l.GuestNo ?? 0) + 1 });
    }

    /// <summary>Следующий курс строки: 1 → 2 → 3 → 1.</summary>
    public void CycleLineCourse(string lineId) =>
        EditLine(lineId, l => l with { Course = (l.Course ?? 1) >= 3 ? 1 : (l.Course ?? 1) + 1 });

    public void SelectGuest(int guestNo) => Set(t => t with { ActiveGuestNo = Math.Max(0, guestNo) });

    /// <summary>Число гостей; null или меньше 1 — не задано. Выбранный гость за пределами числа сбрасывается на общее.</summary>
    public void SetGuests(int? guests) => Set(t =>
    {
        var n = guests is > 0 ? guests : null;
        return t with { Guests = n, ActiveGuestNo = n is { } c && t.ActiveGuestNo > c ? 0 : t.ActiveGuestNo };
    });

    /// <summary>Ещё один гость, и он становится выбранным.</summary>
    public void AddGuest() => Set(t =>
    {
        var n = Math.Max(t.Guests ?? 0, t.GuestBarCount) + 1;
        return t with { Guests = n, ActiveGuestNo = n };
    });

    /// <summary>Язык гостя по заказам.</summary>
    public PosGuestLangPicks GuestLang { get; } = new();

    /// <summary>Языки гостя точки, кроме её собственного.</summary>
    public IReadOnlyList<string> GuestLangOptions(LocationInfo? location) =>
        (location?.GuestLanguages ?? []).Where(l => !string.Equals(l, GuestLangPrimary(location), StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Язык точки; без него — язык кассы.</summary>
    public string GuestLangPrimary(LocationInfo? location) => location?.Language ?? _options.Locale;

    /// <summary>Стол чека (null — без стола); сервисный сбор стола пересчитывается от него.</summary>
    public void SelectTable(TableCode? table) => Set(t => AutoTable(t with { Table = table }));

    public void SetTicketTip(PosTicketTip tip) => Set(t => t with { TicketTip = tip });

    /// <summary>Аллергия гостя (null — снять). У сохранённого заказа она уходит в облако сразу.</summary>
    public async Task SetGuestAllergyAsync(GuestAllergy? value, CancellationToken ct)
    {
        value = GuestAllergies.Normalize(value);
        Set(t => t with { GuestAllergy = value });
        if (Taking.Value.TargetOrder is { } order)
        {
            var ok = await KitchenCommandAsync(order.LocationId, order.OrderId, new JsonObject
            {
                ["action"] = "allergy",
                ["guestAllergy"] = value is null ? null : new JsonObject
                {
                    ["codes"] = new JsonArray(value.Codes.Select(c => (JsonNode)JsonValue.Create(c)).ToArray()),
                    ["note"] = value.Note,
                },
            }, ct) is null;
            if (ok) Set(t => t with { SentGuestAllergy = value });
        }
    }

    public void SetOrderNotes(string? notes) => Set(t => t with { OrderNotes = notes });

    public void SetTabName(string? name) => Set(t => t with { TabName = name });

    public void SetOrderType(string orderType) => Set(t => t with { OrderType = orderType });

    public void ChooseOrderType(string orderType) => Set(t => t with { OrderType = orderType, OrderTypeAutoFrom = null });

    /// <summary>Сбрасывает новые строки и всё, что задано в чеке; точка и меню остаются.</summary>
    public void DiscardTicket()
    {
        var t = Taking.Value;
        // Купон, погашенный для брошенного чека, освобождается: чек не сохранён, скидки не было. Купон сохранённого
        // заказа (без ключа чека) остаётся за заказом.
        if (t.Coupon is { } coupon && t.CouponTicket is not null && _services.Post is { } post)
            CouponRelease = ReleaseDiscardedCouponAsync(post, coupon.Code, t.CouponTicket);
        if (t.Location?.Id is { } id) StartNewOrder(location: id);
    }

    /// <summary>Последнее освобождение купона брошенного чека (null — не было); true — облако освободило код.</summary>
    public Task<bool>? CouponRelease { get; private set; }

    private async Task<bool> ReleaseDiscardedCouponAsync(Money.MoneyPost post, string code, string? ticket)
    {
        try
        {
            await post.PostAsync("coupons/release", new JsonObject { ["code"] = code, ["ticket"] = ticket }, CancellationToken.None);
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            _options.OnError?.Invoke(e, "купон брошенного чека");
            return false;
        }
    }

    // ---------- скидка на чек ---------------------------------------------

    /// <summary>
    /// Ставит ручную скидку на чек (null — снимает). Ответ — текст отказа или null. Скидку на пустой чек и больше
    /// суммы чека поставить нельзя. Предел роли проверяет экран до вызова (<see cref="PosCheckDiscount.NeedsApproval(Money.RolePermissions?, PosCheckDiscountRule, double)"/>)
    /// и приносит одобрение в самой скидке.
    /// </summary>
    public Task<string?> ApplyCheckDiscountAsync(PosCheckDiscountRule? rule)
    {
        var t = Taking.Value;
        if (rule is null)
        {
            Set(x => x with { ManualDiscount = null });
            return Task.FromResult<string?>(null);
        }
        if (t.CheckDiscountBase <= 0)
            return Task.FromResult<string?>(Say.EmptyCheck(t.Locale));
        if (rule.Value <= 0 || (rule.Type == PosCheckDiscount.Percent && rule.Value > 100)
            || (rule.Type == PosCheckDiscount.Amount && rule.Value > t.CheckDiscountBase))
            return Task.FromResult<string?>(Say.DiscountTooBig(t.Locale));
        Set(x => x with { ManualDiscount = rule });
        return Task.FromResult<string?>(null);
    }

    // ---------- отправка --------------------------------------------------

    /// <summary>
    /// Сохраняет чек в облаке: новый заказ или новые строки к дополняемому. После сохранения начинается новый чек в
    /// той же точке. Пустой чек, чек без точки и повторное нажатие во время отправки ничего не делают.
    /// </summary>
    public async Task<SubmitResult> SubmitTicketAsync(CancellationToken ct, bool sendKitchen = true, bool pay = true) =>
        await SaveAsync(ct, sendKitchen, keepOpen: false) is { } saved ? new SubmitResult(saved.OrderId, false) : SubmitResult.None;

    /// <summary>
    /// Сохраняет чек; null — не сохранён (ошибка в <see cref="TakingUi.Error"/>) или нечего сохранять.
    /// <paramref name="keepOpen"/>: сохранённый заказ остаётся на экране открытым счётом — его строки становятся
    /// отправленными; иначе начинается новый чек.
    /// </summary>
    internal async Task<OrderSummary?> SaveAsync(CancellationToken ct, bool sendKitchen, bool keepOpen)
    {
        var t = Taking.Value;
        if (t.Submitting || t.Location is null || (t.Lines.Count == 0 && t.TargetOrder is null))
            return null;
        // Строки с возрастом без подтверждения не сохраняются: вопрос задаётся снова.
        if (AgeCheckHolds())
            return null;
        // В учебном режиме чек не уходит ни на кухню, ни в облако: он засчитывается учебной продажей.
        if (Service.Training.PosTrainingMode.Current.Active)
        {
            var training = Service.Training.PosTrainingMode.Current;
            training.RecordSale(t.Total);
            StartNewOrder(location: t.Location.Id);
            return new OrderSummary
            {
                OrderId = "training-" + NewLineId(),
                LocationId = t.Location.Id,
                Status = "training",
                TotalAmount = t.Total,
            };
        }
        // Строки открытого счёта не прочитаны (облако не ответило при открытии): сначала читаются они, иначе
        // скидка на чек легла бы на одни новые строки, а купон заказа пропал бы.
        if (t.TargetOrder is { ItemIds.Count: > 0 } target && t.SentLines.Count == 0)
        {
            await LoadSentLinesAsync(target);
            if ((t = Taking.Value).SentLines.Count == 0) return null;
        }
        var staff = OperatorStaff() ?? _services.Staff();
        var ticket = new OrderTicket
        {
            OrderId = t.TargetOrder?.OrderId,
            LocationId = t.Location.Id,
            OrderType = t.OrderType,
            TableCode = t.Table?.Id,
            TableName = t.Table?.Name,
            TabName = t.TabName,
            Guests = t.Guests,
            Notes = t.OrderNotes,
            GuestAllergy = t.GuestAllergy,
            AgeCheck = AgeConfirmationFor(t.Lines),
            Customer = t.Customer,
            CouponCode = t.Coupon?.Code,
            Delivery = t.IsDeliveryTicket ? t.Delivery : null,
            DeliveryFee = t.DeliveryFeeAmount,
            ServiceFee = t.Table is { ServiceChargeEnabled: true } tb ? new(tb.ServiceChargeType, tb.ServiceChargeValue) : null,
            Lines = t.Lines,
            Discount = t.ManualDiscount is { } d ? new JsonObject
            {
                ["type"] = d.Type,
                ["value"] = d.Value,
                ["reason"] = d.Reason,
                ["approvedBy"] = d.ApprovalBySub,
            } : null,
            Subtotal = t.Subtotal,
            DiscountAmount = t.CheckDiscountAmount,
            Total = t.Total,
            SendKitchen = sendKitchen,
            Rush = t.KitchenRush,
            StaffSub = staff?.Sub,
            StaffName = staff?.Name,
            StationId = _services.StationId,
        };
        Set(x => x with { Submitting = true, Error = null });
        OrderSummary saved;
        try
        {
            saved = await _services.Orders.SubmitAsync(ticket, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _options.OnError?.Invoke(e, "отправка чека");
            Set(x => x with { Submitting = false, Error = Say.SubmitFailed(x.Locale) });
            return null;
        }
        catch (OperationCanceledException)
        {
            Set(x => x with { Submitting = false });
            throw;
        }
        Saved?.Invoke(saved);
        if (!keepOpen)
        {
            StartNewOrder(location: t.Location.Id);
            return saved;
        }
        var sentStatus = sendKitchen ? "new" : null;
        // Курс старше первого ждёт на кухне, пока его не подадут. Строки отложенного счёта уходят на кухню с ним.
        Set(x => x with
        {
            Submitting = false,
            TargetOrder = saved,
            DraftMode = false,
            SentLines = [.. x.SentLines.Select(l => l with { WorkflowStatus = l.WorkflowStatus ?? sentStatus }), .. x.Lines.Select(l => l with { WorkflowStatus = l.WorkflowStatus ?? sentStatus, Held = l.Course is > 1 })],
            Lines = [],
            SentNotes = x.OrderNotes,
            SentGuests = x.Guests,
            SentTabName = x.TabName,
            SentGuestAllergy = x.GuestAllergy,
        });
        return saved;
    }

    private static class Say
    {
        private static bool En(string locale) => locale.StartsWith("en", StringComparison.OrdinalIgnoreCase);
        public static string NoLocation(string l) => En(l) ? "Choose a location to take orders." : "Выберите точку, чтобы принимать заказы.";
        public static string EmptyCheck(string l) => En(l) ? "The check is empty." : "Чек пуст.";
        public static string DiscountTooBig(string l) => En(l) ? "The discount is more than the check." : "Скидка больше суммы чека.";
        public static string SerialLocked(string l) => En(l) ? "The ticket cannot be changed now." : "Чек сейчас не правится.";
        public static string SerialInTicket(string l) => En(l) ? "This number is already on the ticket." : "Этот номер уже есть в чеке.";
        public static string SubmitFailed(string l) => En(l) ? "The order was not saved. Try again." : "Заказ не сохранён. Повторите.";
    }
}
