/*
 * Editing a menu item from the till runs in order: OpenAsync asks for approval and fills the form
 * from the item; SaveAsync checks the draft, turns the price text into money, and sets Busy while
 * WriteAsync updates the location's menu.json in storage. WriteAsync downloads the whole document,
 * changes only the name and price of the matching item, and uploads it again. Every step publishes
 * its result through the State cell, and the saved callback runs only after a successful write.
 * SaveAsync does nothing unless OpenAsync has opened the form first.
 */
using Garvora.Core.Money;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Sync;

namespace Garvora.Pos.Catalog;

/// <summary>Что правится у товара: название и цена в этой точке (меню у каждой точки своё).</summary>
public sealed record ItemEditForm(string ItemId, string Name, double Price, double BasePrice, bool HasOwnPrice,
    double? OverridePrice, bool LocationScope, bool NameIsTranslation);

/// <summary>Что ввели: название, цена текстом, вернуть ли базовую цену.</summary>
public sealed record ItemEditDraft(string Name, string PriceText, bool ResetPrice);

/// <summary>Окно правки товара: открыто ли, идёт ли запись, ошибка, форма.</summary>
public sealed record ItemEditUiState(bool Open, bool Busy, string? Error, ItemEditForm? Form)
{
    /// <summary>
    /// One shared instance; Dismiss and a successful save both assign it, so the form is dropped
    /// along with any error.
    /// </summary>
    public static readonly ItemEditUiState Closed = new(false, false, null, null);
}

/// <summary>
/// Правка товара с кассы (после одобрения старшего): название и цена записываются в меню точки
/// (users/{owner}/locations/{loc}/menu.json), после чего меню экрана перечитывается.
/// </summary>
public sealed class PosItemEditModel
{
    private readonly Func<string?> _locationId;
    private readonly Func<CdnMenuItem, Task<bool>> _approve;
    private readonly IS3Storing _storage;
    private readonly SessionManager _sessions;
    private readonly Action _saved;
    private readonly bool _en;

    /// <param name="approve">Одобрение правки (PIN старшего); false — не одобрено.</param>
    /// <param name="saved">Меню точки записано — экран перечитывает его.</param>
    /// <param name="locale">Язык ошибок ("en" — английский, иначе русский).</param>
    public PosItemEditModel(Func<string?> locationId, Func<CdnMenuItem, Task<bool>> approve, IS3Storing storage,
        SessionManager sessions, Action saved, string? locale = null)
    {
        // A prefix match, so "en", "en-US" and "EN" all give English messages, while null or any
        // other locale gives Russian.
        _en = locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true;
        _locationId = locationId;
        _approve = approve;
        _storage = storage;
        _sessions = sessions;
        _saved = saved;
    }

    public StateCell<ItemEditUiState> State { get; } = new(ItemEditUiState.Closed);

    public async Task OpenAsync(CdnMenuItem item)
    {
        // Approval runs only when nothing is open and a location is known; a refused approval
        // leaves the state closed. BasePrice is set to the item's current price, so ResetPrice
        // later saves that same value.
        if (State.Value.Open || _locationId() is null || !await _approve(item)) return;
        State.Value = new ItemEditUiState(true, false, null,
            new ItemEditForm(item.Id, item.Name, item.Price, item.Price, false, null, true, false));
    }

    public void Dismiss()
    {
        // While a write is in flight the form stays open, so the result of SaveAsync still lands
        // in an open form.
        if (!State.Value.Busy) State.Value = ItemEditUiState.Closed;
    }

    public void ClearError() => State.Update(s => s with { Error = null });

    public async Task SaveAsync(ItemEditDraft draft)
    {
        // Ignores the call unless the form is open, not busy and has a form, which also blocks a
        // second save during a write.
        if (State.Value is not { Open: true, Busy: false, Form: { } form }) return;
        var name = draft.Name.Trim();
        var price = draft.ResetPrice ? form.BasePrice : ParsePrice(draft.PriceText);
        if (name.Length == 0 || price is null)
        {
            // When both fields are wrong, only the empty-name message is shown.
            State.Update(s => s with { Error = name.Length == 0 ? (_en ? "The name can't be empty" : "Название не может быть пустым")
                : _en ? "The price is a number not below zero" : "Цена — число не меньше нуля" });
            return;
        }
        // Busy is set before the first await, so a repeated tap sees Busy and returns at the
        // guard.
        State.Update(s => s with { Busy = true, Error = null });
        try
        {
            await WriteAsync(form.ItemId, name, price.Value);
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or IOException)
        {
            // Only network, state and IO failures are shown; the form stays open with the typed
            // draft so the user can retry.
            State.Update(s => s with { Busy = false, Error = (_en ? "Not saved: " : "Не сохранено: ") + e.Message });
            return;
        }
        // The form is closed before saved runs, so the screen reloads the menu with no edit
        // pending.
        State.Value = ItemEditUiState.Closed;
        _saved();
    }

    /// <summary>
    /// A comma is accepted as the decimal point: "12,5" becomes 12.5 and is then rounded by
    /// MoneyMath. "-1" and "∞" give null, and "NaN" fails the p &gt;= 0 test.
    /// </summary>
    private static double? ParsePrice(string text) =>
        double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && p >= 0 && !double.IsInfinity(p)
            ? MoneyMath.Round(p) : null;

    /// <summary>
    /// Every failure inside, such as no location, no sign-in or the item missing from the menu, is
    /// raised as InvalidOperationException so that SaveAsync shows it as an error.
    /// </summary>
    private async Task WriteAsync(string itemId, string name, double price)
    {
        var loc = _locationId() ?? throw new InvalidOperationException("нет точки");
        var owner = await _sessions.CurrentOwnerIdAsync() ?? throw new InvalidOperationException("нет входа");
        var bucket = (await _sessions.BrandAsync()).DataBucket;
        var key = Data.MenuRepository.PathOf(owner, loc);
        var menu = JsonNode.Parse(await _storage.DownloadTextAsync(bucket, key)) as JsonObject
            ?? throw new InvalidOperationException("меню не читается");
        // A menu without an "items" array is treated as empty, which gives "item not in menu".
        // When ids repeat, only the first match is changed.
        var item = (menu["items"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(i => (string?)i["id"] == itemId)
            ?? throw new InvalidOperationException("товара нет в меню");
        item["name"] = name;
        item["price"] = price;
        // Writes back the entire menu object, so all other fields and items are kept as they were
        // downloaded.
        await _storage.PutBytesAsync(bucket, key, Encoding.UTF8.GetBytes(menu.ToJsonString()));
    }
}
