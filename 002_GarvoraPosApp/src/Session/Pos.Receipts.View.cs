using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Money;
using Garvora.Pos.Money.NetworkReturn;
using Garvora.Pos.Money.StoreCredit;
using Garvora.Pos.Paper;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

/// <summary>Что экран чеков берёт у модели сверх списка и возврата: фильтр, депозит магазина, возврат из другой
/// точки, бонусы по чеку, печать копии и последнего чека.</summary>
public sealed partial class PosReceiptsModel
{
    /// <summary>Фильтр истории; живёт в модели, чтобы пережить повторное открытие листа.</summary>
    public ReceiptFilter Filter { get; set; } = new();

    /// <summary>Подтверждение (заголовок, текст, кнопка «да»); ставит экран.</summary>
    public Func<string, string, string, Task<bool>>? AskConfirm { get; set; }

    /// <summary>Показ выданного депозита (код, сумма, ушёл ли на e-mail); ставит экран.</summary>
    public Func<string, string, bool, Task>? ShowCreditIssued { get; set; }

    /// <summary>Лист открыт командой «возврат на депозит»: форма возврата сразу выбирает депозит.</summary>
    public bool CreditIntent { get; set; }

    public PosStoreCreditTexts CreditTexts => PosStoreCreditTexts.ForLocale(_session.Locale);

    public string CreditHint => CreditTexts.Hint;

    /// <summary>Почему депозит для этого чека недоступен; null — доступен.</summary>
    public StoreCreditBlock? CreditBlock(Receipt target) => PosStoreCredit.Block(
        LocationId is { } loc && _session.TakingSettings.StoreCreditRefundOf(loc), _session.CloudReachable(), target);

    /// <summary>Точка продажи, когда возвращают чек другой точки; null — чек своей точки.</summary>
    public NetworkOrigin? NetworkOrigin { get; private set; }

    public PosNetworkReturnTexts NetworkTexts => PosNetworkReturnTexts.ForLocale(_session.Locale);

    public string? NetworkBlockText(Receipt target, ReceiptPayMethod method) =>
        NetworkOrigin is { } origin ? PosNetworkReturn.BlockText(NetworkTexts, origin, target, method, _session.CurrencyOf(LocationId)) : null;

    /// <summary>Другие точки сети (id, имя), где можно искать чек.</summary>
    public IReadOnlyList<(string, string)> NetworkLocations =>
        _session.AllLocations.Where(l => l.Id != LocationId).Select(l => (l.Id, l.DisplayName)).ToList();

    private NetworkReturnPolicy? _networkPolicy;
    private Task? _networkPolicyLoad;

    /// <summary>Разрешён ли возврат по чеку другой точки: флаг "networkReturn" в locations.json владельца
    /// (читается один раз; пока не прочитан — выключен).</summary>
    public NetworkReturnPolicy NetworkPolicy
    {
        get
        {
            _networkPolicyLoad ??= LoadNetworkPolicyAsync();
            return _networkPolicy ?? new(false);
        }
    }

    private async Task LoadNetworkPolicyAsync()
    {
        try
        {
            var sessions = _session.Auth.Sessions;
            var owner = await sessions.CurrentOwnerIdAsync(_session.Life);
            var brand = await sessions.BrandAsync(_session.Life);
            var json = JsonNode.Parse(await sessions.Storage().DownloadTextAsync(brand.DataBucket, $"users/{owner}/locations.json", _session.Life));
            _networkPolicy = new((bool?)json?["networkReturn"] == true);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _session.Log.Warn("network-return", "политика возврата между точками", e);
            _networkPolicyLoad = null;
        }
    }

    /// <summary>Поиск продажи в реестрах других точек (<paramref name="where"/> — одна точка; null — все); чек без своей
    /// валюты — в валюте своей точки, а не этой.</summary>
    public async Task<NetworkLookupResult> NetworkLookupAsync(string query, string? where)
    {
        var found = await _session.Controller.NetworkLookupAsync(where is null ? NetworkLocations.Select(l => l.Item1).ToList() : [where], query, _session.Life);
        return found with { Matches = [.. found.Matches.Select(m => m.Receipt.Currency is { Length: > 0 } ? m
            : m with { Receipt = m.Receipt with { Currency = _session.CurrencyOf(m.LocationId) } })] };
    }

    private IReadOnlyList<Receipt>? _networkBasis;

    /// <summary>Возврат или обмен по найденной продаже другой точки: реестр — той точки, деньги — из этой кассы.</summary>
    public void OpenNetworkRefund(NetworkMatch match, RefundMode mode, string cashierNote)
    {
        var name = _session.AllLocations.FirstOrDefault(l => l.Id == match.LocationId)?.DisplayName ?? NetworkTexts.UnknownLocation;
        NetworkOrigin = new NetworkOrigin(match.LocationId, name);
        _networkBasis = match.Basis;
        OpenRefund(match.Receipt, mode);
        S = S with { Message = string.Join(" · ", new[] { PosNetworkReturnTexts.Fill(NetworkTexts.OriginNote, "name", name), cashierNote }.Where(x => x.Length > 0)) };
    }

    /// <summary>Чеки, по которым считаются остатки возврата: загруженный список (в нём и возвраты этого чека);
    /// у чека другой точки — он и его возвраты из её реестра; к ним — недоигранные возвраты этой кассы.</summary>
    public IReadOnlyList<Receipt> RefundBasis(Receipt target) =>
        ReceiptsMath.WithSagas(NetworkOrigin is not null && _networkBasis is { } nb ? nb : S.Receipts ?? [target], S.Unfinished);

    /// <summary>Бонусы можно начислить по продаже, по которой их ещё не начисляли.</summary>
    public bool CanClaimLoyalty(Receipt r) => r.Type == "sale" && r.Total > 0 && r.LoyaltyPhone is null;

    /// <summary>Телефон гостя из ввода: 10–15 цифр (ведущий «+» и разделители допустимы); null — не телефон.</summary>
    public string? LoyaltyClaimPhone(Receipt r, string text)
    {
        if (!CanClaimLoyalty(r)) return null;
        var t = text.Trim();
        if (t.Any(c => !char.IsDigit(c) && c is not ('+' or ' ' or '-' or '(' or ')'))) return null;
        var digits = new string(t.Where(char.IsDigit).ToArray());
        return digits.Length is >= 10 and <= 15 ? "+" + digits : null;
    }

    /// <summary>Начисление бонусов по чеку на телефон гостя: запись в реестр чеков, затем список заново.</summary>
    public async Task ClaimLoyaltyAsync(Receipt r, string text)
    {
        var loc = LocationId;
        if (loc == null || S.Busy || LoyaltyClaimPhone(r, text) is not { } phone) return;
        S = S with { Busy = true, Error = null, Message = null };
        try
        {
            var reply = await _session.ReceiptCommands.SendAsync(Guid.NewGuid().ToString("N"), new JsonObject
            {
                ["op"] = "loyalty-claim",
                ["locationId"] = loc,
                ["receiptId"] = r.Id,
                ["phone"] = phone,
            }, _session.Life);
            S = S with { Busy = false, Error = reply is null ? PosAppStrings.PosSaveError : null };
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _session.Log.Warn("receipts", "бонусы по чеку", e);
            S = S with { Busy = false, Error = PosAppStrings.PosSaveError };
        }
        await ReloadAsync(loc);
    }

    /// <summary>Копия чека, как её задаёт шаблон чека (шапка, подвал, копии, принтер); итог — во всплывающей строке.</summary>
    public async Task PrintCopyAsync(Receipt r)
    {
        var texts = _session.PrecheckText();
        var loc = r.LocationId is { Length: > 0 } l ? l : LocationId;
        if (await PosPaperDocs.TemplatedAsync(_session, "pos.receipt", loc ?? "", null, ReceiptPaper.Of(r, Currency, texts, true)) is not { } outcome) return;
        _session.ShowFlash(outcome switch
        {
            PrecheckOutcome.Failed f => PosAppStrings.BillPrintFailed(f.Reason),
            PrecheckOutcome.Queued => PosAppStrings.BillPrintQueued,
            PrecheckOutcome.Fiscal => PosAppStrings.BillPrintedOnRegister,
            _ => PosAppStrings.BillPrintedOk,
        });
    }

    /// <summary>Последняя продажа открытой смены (без смены — последняя продажа точки); null — продаж нет.</summary>
    public async Task<Receipt?> LastOfShiftAsync()
    {
        var loc = LocationId;
        if (loc == null) return null;
        var sales = (await _session.Controller.LoadReceiptsAsync(loc, _session.Life)).Where(r => r.Type == "sale").ToList();
        var shiftId = _shift.State.Value.Current is { IsOpen: true } open ? open.Id : null;
        return sales.FirstOrDefault(r => shiftId != null && r.ShiftId == shiftId) ?? sales.FirstOrDefault();
    }

    /// <summary>Печать последнего чека.</summary>
    public async Task PrintLastAsync()
    {
        try
        {
            if (await LastOfShiftAsync() is { } last)
                await PrintCopyAsync(last);
            else
                _session.ShowFlash(PosAppStrings.PosNoReceipts);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _session.Log.Warn("receipts", "печать последнего чека", e);
            _session.ShowFlash(PosAppStrings.PosReceiptsLoadError);
        }
    }
}
