/*
 * Handles a scanned barcode that matches no menu item. It is a window state machine held in a
 * StateCell: Pick, then Confirm, then Done or Undone, with a side branch to NewItem. There are
 * three outcomes: bind the code to an existing item, create a new item carrying the code, or sell
 * by price. Each bind, undo and create goes through WriteAsync, which downloads the location's
 * whole menu JSON, edits it in memory and uploads it again; bind and create first need the approve
 * callback to return true. The callbacks given to TryOpen are kept, so the result reaches the
 * ticket when the window closes.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Sync;

namespace Garvora.Pos.Catalog;

public enum BarcodeBindStep
{
    /// <summary>Выбор товара для кода.</summary>
    Pick,
    /// <summary>
    /// Reached through Pick; BindAsync acts only from this step.
    /// </summary>
    Confirm,
    /// <summary>
    /// Set by WriteAsync after a successful bind or create; UndoAsync and AddToTicket act only from
    /// this step.
    /// </summary>
    Done,
    /// <summary>
    /// Set after a successful UndoAsync; none of the write methods act from this step.
    /// </summary>
    Undone,
    /// <summary>
    /// Entered through StartNewItem; CreateAsync acts only from this step.
    /// </summary>
    NewItem,
}

/// <summary>Категория, куда можно добавить новый товар.</summary>
public sealed record BarcodeNewItemCategory(string Id, string Name);

/// <summary>Окно неизвестного штрихкода: привязать к товару, завести новый товар или продать по цене.</summary>
public sealed record BarcodeBindUiState(bool Open, string Code, BarcodeBindStep Step, bool Busy, string? Error,
    IReadOnlyList<CdnMenuItem>? Candidates, CdnMenuItem? Item, bool CanBind, bool CanNewItem, bool CanSellByPrice,
    IReadOnlyList<BarcodeNewItemCategory>? NewItemCategories, IReadOnlyList<string>? NewItemVat)
{
    /// <summary>
    /// Shared closed state; TryOpen refuses while Open is true, so one code is handled at a time.
    /// </summary>
    public static readonly BarcodeBindUiState Closed =
        new(false, "", BarcodeBindStep.Pick, false, null, null, null, false, false, false, null, null);

    /// <summary>
    /// TryOpen always sets CanSellByPrice to true, so any state it opens has at least this outcome.
    /// </summary>
    public bool HasOutcomes => CanBind || CanNewItem || CanSellByPrice;
}

/// <summary>
/// Неизвестный штрихкод на кассе: привязка к товару меню точки (в menu.json, после одобрения; её можно отменить),
/// новый товар с этим кодом или продажа по цене. Привязанный или новый товар сразу идёт в чек.
/// </summary>
public sealed class PosBarcodeBindModel
{
    /// <summary>
    /// VAT tokens offered for a new item; "none" writes no vat field and is labelled by VatLabel.
    /// </summary>
    private static readonly IReadOnlyList<string> Vat = ["20", "10", "0", "none"];

    /// <summary>
    /// Read on every use: null stops TryOpen and makes WriteAsync fail with an error.
    /// </summary>
    private readonly Func<string?> _locationId;
    /// <summary>
    /// Called again on every Items access, so candidates follow a menu that was reloaded after
    /// _saved.
    /// </summary>
    private readonly Func<IReadOnlyList<CdnCategory>> _menu;
    private readonly Func<string, Task<bool>> _approve;
    private readonly IS3Storing _storage;
    private readonly SessionManager _sessions;
    private readonly Action _saved;
    /// <summary>
    /// Replaced on each TryOpen; AddToTicket, SellByPrice and CreateAsync call these after the
    /// window closes.
    /// </summary>
    private Action<CdnMenuItem>? _add;
    private Action<string>? _sell;
    /// <summary>
    /// One slot: the item's barcode before the last bind, or null if it had none (undo then writes
    /// null). A second bind overwrites it.
    /// </summary>
    private string? _previousBarcode;

    /// <param name="approve">Одобрение записи в меню (PIN старшего) с описанием; false — нет.</param>
    /// <param name="saved">Меню точки записано — экран перечитывает его.</param>
    public PosBarcodeBindModel(Func<string?> locationId, Func<IReadOnlyList<CdnCategory>> menu, Func<string, Task<bool>> approve,
        IS3Storing storage, SessionManager sessions, string locale, Action saved)
    {
        _locationId = locationId;
        _menu = menu;
        _approve = approve;
        _storage = storage;
        _sessions = sessions;
        _saved = saved;
        // Picked once at construction, so a locale change needs a new model.
        Texts = PosBarcodeUnknownTexts.ForLocale(locale);
    }

    public StateCell<BarcodeBindUiState> State { get; } = new(BarcodeBindUiState.Closed);

    public PosBarcodeUnknownTexts Texts { get; }

    /// <summary>
    /// Flattens all categories and keeps the first item for each Id, so an item listed in two
    /// categories shows once.
    /// </summary>
    private IReadOnlyList<CdnMenuItem> Items => _menu().SelectMany(c => c.Items).DistinctBy(i => i.Id).ToList();

    /// <summary>Открывает окно для кода; false — окно уже открыто, нет точки или нечего предложить.</summary>
    public bool TryOpen(string code, Action<CdnMenuItem> addBound, Action<string> sellByPrice)
    {
        // A blank code, a missing location or an open window all refuse without touching state or
        // callbacks.
        if (State.Value.Open || _locationId() is null || string.IsNullOrWhiteSpace(code)) return false;
        _add = addBound;
        _sell = sellByPrice;
        var items = Items;
        // Categories with no items are not offered as targets for a new item.
        var cats = _menu().Where(c => c.Items.Count > 0).Select(c => new BarcodeNewItemCategory(c.Id, c.Name)).ToList();
        // The code is trimmed. Binding is offered only when the menu has items, and a new item
        // only when some category has items.
        State.Value = new BarcodeBindUiState(true, code.Trim(), BarcodeBindStep.Pick, false, null, items, null,
            items.Count > 0, cats.Count > 0, true, cats, Vat);
        return true;
    }

    /// <summary>Кандидаты по части названия или коду товара.</summary>
    public void Search(string query)
    {
        // An empty query after trimming matches every item.
        var q = query.Trim();
        // The name matches as a case-insensitive substring in the current culture. PosCode must
        // equal the query in full, ignoring case.
        State.Update(s => s with
        {
            Candidates = Items.Where(i => q.Length == 0 || i.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || string.Equals(i.PosCode, q, StringComparison.OrdinalIgnoreCase)).ToList(),
        });
    }

    public void Pick(CdnMenuItem item) => State.Update(s => s with { Step = BarcodeBindStep.Confirm, Item = item, Error = null });

    /// <summary>
    /// Ignored while a write runs, so the Item that the write uses stays in place.
    /// </summary>
    public void Back() => State.Update(s => s.Busy ? s : s with { Step = BarcodeBindStep.Pick, Item = null, Error = null });

    public void StartNewItem() => State.Update(s => s with { Step = BarcodeBindStep.NewItem, Error = null });

    public void ClearError() => State.Update(s => s with { Error = null });

    public void Dismiss()
    {
        // Also ignored while busy, so a running save cannot be closed under it.
        if (!State.Value.Busy) State.Value = BarcodeBindUiState.Closed;
    }

    /// <summary>Привязывает код к выбранному товару (прежний код товара помнится для отмены).</summary>
    public async Task BindAsync()
    {
        if (State.Value is not { Step: BarcodeBindStep.Confirm, Busy: false, Item: { } item } st) return;
        // The approval text pairs code and item, e.g. code "123" and item "Tea" in English give
        // "Code 123 → Tea". A refusal leaves the state at Confirm.
        if (!await _approve(PosBarcodeUnknownTexts.Fill(Texts.CodeLine, "code", st.Code) + " → " + item.Name)) return;
        await WriteAsync(menu =>
        {
            // If the item is gone from the stored menu, ItemOf throws InvalidOperationException,
            // which WriteAsync shows as a save error.
            var found = ItemOf(menu, item.Id);
            // The old value is read before it is overwritten, so UndoAsync can put it back.
            _previousBarcode = (string?)found["barcode"];
            found["barcode"] = st.Code;
        }, BarcodeBindStep.Done);
    }

    /// <summary>Возвращает товару прежний код.</summary>
    public async Task UndoAsync()
    {
        if (State.Value is not { Step: BarcodeBindStep.Done, Busy: false, Item: { } item }) return;
        // Undo asks for no approval and writes the remembered barcode back into the same item.
        await WriteAsync(menu => ItemOf(menu, item.Id)["barcode"] = _previousBarcode, BarcodeBindStep.Undone);
    }

    /// <summary>Лист закрывается первым: лист параметров или взвешивания товара открывается уже над чеком.</summary>
    public void AddToTicket()
    {
        // The Done item is captured before Dismiss resets the state to Closed.
        var item = State.Value is { Step: BarcodeBindStep.Done, Item: { } done } ? done : null;
        Dismiss();
        if (item is not null) _add?.Invoke(item);
    }

    public void SellByPrice()
    {
        // The code is captured first because Dismiss clears it.
        var code = State.Value.Code;
        Dismiss();
        _sell?.Invoke(code);
    }

    /// <summary>Новый товар с этим кодом в выбранной категории; цена — число не меньше нуля. Готовый товар идёт в чек.</summary>
    public async Task CreateAsync(string name, string priceText, string? categoryId, string? vat)
    {
        if (State.Value is not { Step: BarcodeBindStep.NewItem, Busy: false } st) return;
        var n = name.Trim();
        // A comma is turned into a dot and parsed with the invariant culture: "12,50" becomes
        // 12.5. A missing name or category, text that is not a number, or a negative price only
        // sets Error, and the step stays NewItem.
        if (n.Length == 0 || categoryId is null
            || !double.TryParse(priceText.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var price) || price < 0)
        {
            State.Update(s => s with { Error = Texts.Invalid });
            return;
        }
        // A declined approval returns with no change to state.
        if (!await _approve(Texts.NewItem + ": " + n)) return;
        // The id is "it-" plus the first 10 hex characters of a new GUID. The same object is later
        // handed to the ticket.
        var item = new CdnMenuItem { Id = "it-" + Guid.NewGuid().ToString("N")[..10], CategoryId = categoryId, Name = n, Price = price, Barcode = st.Code };
        var ok = await WriteAsync(menu =>
        {
            var json = new JsonObject { ["id"] = item.Id, ["categoryId"] = categoryId, ["name"] = n, ["price"] = price, ["barcode"] = st.Code };
            // A VAT token such as "10" is stored as the number 10; "none" or a missing token
            // leaves out the field.
            if (vat is not null and not "none" && double.TryParse(vat, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) json["vat"] = v;
            // Creates the items array when the menu has none.
            var items = menu["items"] as JsonArray ?? [];
            items.Add(json);
            menu["items"] = items;
        }, BarcodeBindStep.Done);
        // On failure WriteAsync has already set Error and cleared Busy; the step stays NewItem, so
        // the cashier can retry.
        if (!ok) return;
        // Unlike AddToTicket, the item is added before the window closes.
        _add?.Invoke(item);
        State.Value = BarcodeBindUiState.Closed;
    }

    /// <summary>
    /// Finds the item by exact id in the menu's items array. Entries that are not objects are
    /// skipped.
    /// </summary>
    private static JsonObject ItemOf(JsonObject menu, string id) =>
        (menu["items"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(i => (string?)i["id"] == id)
        ?? throw new InvalidOperationException("товара нет в меню");

    /// <summary>
    /// A read-modify-write of the whole menu. It returns false and leaves the step unchanged on the
    /// caught errors; on success it moves to the given step.
    /// </summary>
    private async Task<bool> WriteAsync(Action<JsonObject> change, BarcodeBindStep done)
    {
        State.Update(s => s with { Busy = true, Error = null });
        try
        {
            // Missing location, sign-in or unreadable menu throw InvalidOperationException, so
            // they end up in the caught branch.
            var loc = _locationId() ?? throw new InvalidOperationException("нет точки");
            var owner = await _sessions.CurrentOwnerIdAsync() ?? throw new InvalidOperationException("нет входа");
            var bucket = (await _sessions.BrandAsync()).DataBucket;
            // The storage key comes from the current owner and the location, within the brand's
            // data bucket.
            var key = Data.MenuRepository.PathOf(owner, loc);
            var menu = JsonNode.Parse(await _storage.DownloadTextAsync(bucket, key)) as JsonObject
                ?? throw new InvalidOperationException("меню не читается");
            // The edit runs on the parsed copy; ItemOf can throw from here.
            change(menu);
            await _storage.PutBytesAsync(bucket, key, Encoding.UTF8.GetBytes(menu.ToJsonString()));
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or IOException)
        {
            // Error text is the localized SaveFailed plus the exception message.
            State.Update(s => s with { Busy = false, Error = Texts.SaveFailed + " " + e.Message });
            return false;
        }
        State.Update(s => s with { Busy = false, Step = done });
        // The screen is told to reload only after the upload has succeeded.
        _saved();
        return true;
    }
}

/// <summary>
/// LooksMarked accepts either a GS separator anywhere or the shape "01", then 14 digits, then "21".
/// For example, a 25-character code "01" + 14 digits + "21" + 7 characters passes.
/// </summary>
public static class PosBarcodeUnknown
{
    /// <summary>Ставка НДС на чипе: «20%», «без НДС».</summary>
    public static string VatLabel(string token, PosBarcodeUnknownTexts t) => token == "none" ? t.VatNone : token + "%";

    /// <summary>Код маркировки товара (GS1 DataMatrix «Честного знака»): 01 + GTIN из 14 цифр + 21 + серийный номер,
    /// или со знаком-разделителем GS внутри. Такой товар по цене, без карточки, не продаётся.</summary>
    public static bool LooksMarked(string code) =>
        code.Contains('\u001d') || (code.Length >= 25 && code.StartsWith("01", StringComparison.Ordinal)
            && code.AsSpan(2, 14).IndexOfAnyExceptInRange('0', '9') < 0 && code.AsSpan(16).StartsWith("21"));

    /// <summary>
    /// Продажа неизвестного штрихкода по цене: правила «товара по цене» (<see cref="Money.FreePrice.PosFreePrice"/>)
    /// с этим кодом; там, где маркировка обязательна (<paramref name="ruMarking"/>), код маркировки так не продаётся
    /// (отказ "barcode.marked" — товар надо завести карточкой).
    /// </summary>
    public static Money.FreePrice.FreePriceVerdict EvaluateSellByPrice(Money.FreePrice.PosFreePriceSettings s,
        Money.FreePrice.FreePriceOperator op, Money.FreePrice.FreePriceOrderState order, string? country, string? markingCode,
        Money.FreePrice.OpenAmountInput input, string barcode, bool ruMarking) =>
        ruMarking && (LooksMarked(barcode) || markingCode is { Length: > 0 })
            ? Money.FreePrice.FreePriceVerdict.Refused("barcode.marked")
            : Money.FreePrice.PosFreePrice.EvaluateOpenAmountAdd(s, op, order, country, barcode, input);
}

/// <summary>Тексты окна неизвестного штрихкода (русский; английский для "en"). Подстановки — {имя}.</summary>
public sealed record PosBarcodeUnknownTexts
{
    /// <summary>
    /// Every text starts empty; ForLocale fills all of them.
    /// </summary>
    public string Choose { get; init; } = "";
    public string OrBind { get; init; } = "";
    public string SellByPrice { get; init; } = "";
    public string SellByPriceHint { get; init; } = "";
    public string NewItem { get; init; } = "";
    public string NewItemHint { get; init; } = "";
    /// <summary>{code}</summary>
    public string CodeLine { get; init; } = "";
    public string Name { get; init; } = "";
    public string Price { get; init; } = "";
    public string Category { get; init; } = "";
    public string Tax { get; init; } = "";
    public string TaxDefault { get; init; } = "";
    public string VatNone { get; init; } = "";
    public string Back { get; init; } = "";
    public string Create { get; init; } = "";
    public string Invalid { get; init; } = "";
    public string SaveFailed { get; init; } = "";
    /// <summary>{code}: название строки, проданной по цене без карточки.</summary>
    public string SellName { get; init; } = "";
    /// <summary>Отказ "barcode.marked".</summary>
    public string MarkedRefusal { get; init; } = "";

    /// <summary>
    /// Replaces every ordinal occurrence of {name}: Fill("Код {code}", "code", "123") gives "Код
    /// 123". An unknown name leaves the template as it is.
    /// </summary>
    public static string Fill(string template, string name, string value) =>
        template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    /// <summary>
    /// Any locale starting with "en", in any case (e.g. "en-GB"), gets English; null or anything
    /// else gets Russian. Each call builds a new instance.
    /// </summary>
    public static PosBarcodeUnknownTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new()
            {
                Choose = "Pick the item this code belongs to", OrBind = "or bind it to an item", SellByPrice = "Sell by price",
                SellByPriceHint = "Type the amount once, without an item", NewItem = "New item", NewItemHint = "Add an item with this code",
                CodeLine = "Code {code}", Name = "Name", Price = "Price", Category = "Category", Tax = "VAT", TaxDefault = "As the category",
                VatNone = "no VAT", Back = "Back", Create = "Create and add", Invalid = "Give a name, a category and a price of 0 or more",
                SaveFailed = "Not saved.", SellName = "Item {code}",
                MarkedRefusal = "A marked item cannot be sold by price: add it to the menu first",
            }
            : new()
            {
                Choose = "Выберите товар, которому принадлежит код", OrBind = "или привяжите к товару", SellByPrice = "Продать по цене",
                SellByPriceHint = "Ввести сумму один раз, без товара", NewItem = "Новый товар", NewItemHint = "Завести товар с этим кодом",
                CodeLine = "Код {code}", Name = "Название", Price = "Цена", Category = "Категория", Tax = "НДС", TaxDefault = "Как у категории",
                VatNone = "без НДС", Back = "Назад", Create = "Создать и добавить", Invalid = "Укажите название, категорию и цену не меньше нуля",
                SaveFailed = "Не сохранено.", SellName = "Товар {code}",
                MarkedRefusal = "Маркированный товар по цене не продаётся: сначала заведите карточку",
            };
}
