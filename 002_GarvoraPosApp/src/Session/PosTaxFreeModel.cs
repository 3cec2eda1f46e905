/*
 * Drives the tax-free sheet at the register. It loads the location's receipts and a cloud journal
 * of tax-free events, picks a receipt, checks it against the location's country rules, records an
 * issue or a void, and prints a slip. State is null while the sheet is closed: OpenAsync creates
 * it, and later steps only update it, dropping the update if the sheet was closed in the meantime.
 * Issue, void and settings events are posted to /rpc/tax-free-{location}, and LoadAsync rebuilds
 * the settings and each receipt's mark from that list after every write. The passport number
 * itself is never posted, only its country and Last4 value.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Pos.Money;
using Garvora.Pos.Money.TaxFree;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Такс-фри на кассе: последний чек продажи точки (или выбранный по номеру), проверка по правилам страны точки,
/// оформление (свой документ точки или запись номера формы оператора), печать, аннулирование, настройки точки.
/// Настройки и отметки — журнал точки в облаке ({ApiBase}/rpc/tax-free-{точка}); паспорт целиком не хранится.
/// Состояние null — лист закрыт.
/// </summary>
public sealed class PosTaxFreeModel
{
    readonly PosSession _session;
    /// <summary>
    /// Opens a link outside the app; OpenPortal only passes it https addresses.
    /// </summary>
    readonly Func<string, bool> _openUrl;

    public PosTaxFreeModel(PosSession session, Func<string, bool> openUrl)
    {
        _session = session;
        _openUrl = openUrl;
    }

    /// <summary>
    /// Built on each access, so the texts follow a locale change while the sheet is open.
    /// </summary>
    public PosTaxFreeTexts T => PosTaxFreeTexts.ForLocale(_session.Locale);
    public StateCell<TaxFreeUi?> State { get; } = new(null);

    /// <summary>
    /// The self operator gets its own label. Any other operator shows its saved name, or a generic
    /// label when the name is blank.
    /// </summary>
    public static string OperatorLabel(PosTaxFreeTexts t, string id, string? name = null) =>
        id == "self" ? t.OperatorSelf : string.IsNullOrWhiteSpace(name) ? t.OperatorOther : name;

    public string Money(double amount) => PosTaxFree.Money(amount, State.Value?.Currency);

    /// <summary>
    /// Converts to double to reuse the same formatting as the other overload.
    /// </summary>
    public string Money(decimal amount, string currency) => PosTaxFree.Money((double)amount, currency);

    /// <summary>Время ISO для людей: без смещения читается как UTC, показывается местным; нечитаемое — как есть.</summary>
    public static string Date(string iso) => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
        ? d.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : iso;

    /// <summary>
    /// Unknown codes, including save, fall back to the save-failed text.
    /// </summary>
    public string ErrorText(string error) => error switch
    {
        "load" => T.ErrLoad,
        "issued" => T.ErrAlreadyIssued,
        "form" => T.ErrForm,
        "tourist" => T.ErrTourist,
        "print" => T.ErrPrint,
        _ => T.ErrSave,
    };

    /// <summary>
    /// Prefers the location of the current taking and falls back to the session's location. A null
    /// here makes every action a no-op.
    /// </summary>
    string? Location => _session.Controller.Taking.Value.Location?.Id ?? _session.CurrentLocation?.Id;
    string Journal(string loc) => "tax-free-" + loc;

    public async Task OpenAsync(bool canConfigure)
    {
        // Opening again while the sheet is open, or with no location, does nothing.
        if (State.Value is not null || Location is not { } loc) return;
        var country = _session.Controller.Taking.Value.Location?.Country ?? _session.CurrentLocation?.Country;
        // The list shows as loading until LoadAsync fills in receipts and settings.
        State.Value = new TaxFreeUi { Currency = _session.CurrencyOf(loc), Country = country, CanConfigure = canConfigure, ListLoading = true };
        await LoadAsync(loc, null);
    }

    public void Dismiss()
    {
        // The sheet cannot close while an issue, a void or a settings save is running.
        if (State.Value is { Busy: not null } or { SavingSettings: true }) return;
        State.Value = null;
    }

    /// <summary>
    /// The settings tab is refused unless the sheet was opened with configure rights; other tabs
    /// are taken as given.
    /// </summary>
    public void SetTab(string tab) => State.Update(s => s is null || (tab == "settings" && !s.CanConfigure) ? s : s with { Tab = tab });

    /// <summary>Выбор чека продажи по номеру; false — не найден.</summary>
    public bool Pick(string text)
    {
        if (State.Value is not { Receipts: { } all } ui) return false;
        // Only plain digits are accepted after trimming, so -5 or 1.0 find nothing. The number
        // must also belong to a sale receipt: 42 matches sale receipt 42 but not a receipt of
        // another source type numbered 42.
        var found = int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? all.FirstOrDefault(r => r.Number == n && r.Source.Type == "sale") : null;
        // A miss keeps the current receipt and only raises the pick error.
        State.Value = found is null ? ui with { PickError = true }
            : ui with { PickError = false, Receipt = found, ReceiptId = found.Id, Error = null };
        return found is not null;
    }

    /// <summary>Оформляет такс-фри на выбранный чек: проверка чека и туриста, для оператора — номер формы; отметка в журнал, документ точки — на печать.</summary>
    public async Task IssueAsync(TaxFreeTourist tourist, string formNumber)
    {
        // Runs only when nothing else is busy and both a receipt and the receipt list are loaded.
        if (State.Value is not { Busy: null, Receipt: { } receipt, Receipts: { } all } ui || Location is not { } loc) return;
        var kind = PosTaxFree.KindOf(ui.Settings, ui.Country);
        var check = PosTaxFree.Check(receipt, all, ui.Settings, ui.Country);
        // A receipt already marked as issued is refused before anything else is checked. An
        // earlier issue that was voided does not block, because its mark has Issued false.
        if (receipt.Mark is { Issued: true }) { State.Value = ui with { Error = "issued" }; return; }
        // A failed receipt check returns without setting any error.
        if (!check.Ok) return;
        if (PosTaxFree.Validate(tourist, kind, ui.Country).Count > 0) { State.Value = ui with { Error = "tourist" }; return; }
        // The document kind generates its own number. The operator kind uses the form number typed
        // by the cashier, trimmed and then checked with FormNumberOk.
        var number = kind == "document" ? DocumentNumber(receipt) : formNumber.Trim();
        if (kind != "document" && !PosTaxFree.FormNumberOk(number)) { State.Value = ui with { Error = "form" }; return; }
        // Busy is set only after every check passes, so validation errors leave the sheet usable.
        State.Value = ui with { Busy = "issue", Error = null };
        // One UTC round-trip timestamp serves both the journal entry and the printed slip.
        var at = DateTimeOffset.UtcNow.ToString("O");
        // The mark takes its totals and goods line indexes from the check, the passport country
        // upper-cased, and only the Last4 value of the passport.
        var mark = new TaxFreeMark(true, kind, ui.Settings.Operator, number, at, check.GoodsTotal, check.VatTotal,
            tourist.PassportCountry.ToUpperInvariant(), PosTaxFree.Last4(tourist.Passport), check.Goods.Select(l => l.Idx).ToList());
        try
        {
            await _session.StaffApi.PostAsync("/rpc/" + Journal(loc), new JsonObject
            {
                ["action"] = "issue", ["receiptId"] = receipt.Id, ["kind"] = mark.Kind, ["operator"] = mark.Operator, ["formNumber"] = mark.FormNumber,
                ["issuedAt"] = at, ["goodsTotal"] = mark.GoodsTotal, ["vatTotal"] = mark.VatTotal, ["passportCountry"] = mark.PassportCountry,
                ["passportLast4"] = mark.PassportLast4, ["residence"] = tourist.ResidenceCountry, ["lines"] = new JsonArray(mark.Lines.Select(i => (JsonNode)i).ToArray()),
                ["by"] = _session.Acting?.Sub,
            }, _session.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation clears Busy and shows the save error. Nothing is
            // printed when the journal write fails.
            _session.Log.Warn("taxFree", "отметка не записана", ex);
            State.Update(s => s is null ? null : s with { Busy = null, Error = "save" });
            return;
        }
        // Only the location's own document is printed here; the operator kind prints nothing at
        // this step.
        if (kind == "document")
            Print(receipt, check.Goods, check.GoodsTotal, check.VatTotal, check.Approx, kind, tourist, number, at);
        // The reload keeps this receipt selected, refreshes its mark from the journal and clears
        // Busy.
        await LoadAsync(loc, receipt.Id);
    }

    /// <summary>Аннулирует такс-фри выбранного чека с причиной.</summary>
    public async Task VoidAsync(string? reason)
    {
        // Only a receipt whose mark is still issued can be voided.
        if (State.Value is not { Busy: null, Receipt: { Mark.Issued: true } receipt } ui || Location is not { } loc) return;
        State.Value = ui with { Busy = "void", Error = null };
        try
        {
            // A blank reason is sent as null; any other reason is trimmed.
            await _session.StaffApi.PostAsync("/rpc/" + Journal(loc), new JsonObject
            {
                ["action"] = "void", ["receiptId"] = receipt.Id, ["reason"] = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
                ["voidedAt"] = DateTimeOffset.UtcNow.ToString("O"), ["by"] = _session.Acting?.Sub,
            }, _session.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _session.Log.Warn("taxFree", "аннулирование не записано", ex);
            State.Update(s => s is null ? null : s with { Busy = null, Error = "save" });
            return;
        }
        // The reload keeps this receipt selected so the void shows on it, and clears Busy.
        await LoadAsync(loc, receipt.Id);
    }

    /// <summary>Печатает данные такс-фри (документ точки или данные для формы оператора) на принтере кассы.</summary>
    public void Print(TaxFreeReceipt receipt, IReadOnlyList<TaxFreeLine> lines, double goods, double vat, bool approx, string kind, TaxFreeTourist tourist,
        string? formNumber = null, string? issuedAt = null)
    {
        // Nothing prints while the sheet is closed or when there is no location.
        if (State.Value is not { } ui || Location is not { } loc) return;
        var t = T;
        var doc = new List<PrintLine>
        {
            new() { Text = t.SheetTitle, Align = "center", Bold = true, Size = 2 },
            new() { Text = kind == "document" ? t.DocTitleDocument : OperatorLabel(t, ui.Settings.Operator, ui.Settings.OperatorName), Align = "center" },
        };
        // The form number row appears only when a number is passed. Without issuedAt, the
        // receipt's own time is shown instead.
        if (formNumber is not null) doc.Add(new PrintLine { Type = "cols", Left = t.FormNumber, Right = formNumber });
        doc.Add(new PrintLine { Type = "cols", Left = PosTaxFreeTexts.Fill(t.ReceiptLine, "number", receipt.Number.ToString(CultureInfo.InvariantCulture)), Right = Date(issuedAt ?? receipt.IssuedAt) });
        // The merchant row appears only when a merchant id is set.
        if (ui.Settings.MerchantId is { Length: > 0 } merchant) doc.Add(new PrintLine { Type = "cols", Left = t.SheetMerchant, Right = merchant });
        doc.Add(new PrintLine { Type = "rule" });
        doc.AddRange(lines.Select(l => new PrintLine { Type = "cols", Left = l.Name + " × " + l.Qty.ToString(CultureInfo.InvariantCulture), Right = Money(l.Total) }));
        doc.Add(new PrintLine { Type = "rule" });
        // Goods total and VAT share one bold row, goods first.
        doc.Add(new PrintLine { Type = "cols", Left = t.GoodsTotal, Right = Money(goods) + " · " + Money(vat), Bold = true });
        if (approx) doc.Add(new PrintLine { Text = t.ApproxNote });
        doc.Add(new PrintLine { Type = "cols", Left = t.SheetTourist, Right = tourist.Name.Trim() });
        doc.Add(new PrintLine { Type = "cols", Left = t.SheetPassport, Right = tourist.PassportCountry + " ···" + PosTaxFree.Last4(tourist.Passport) });
        // Printing runs in the background and the method returns at once. A failed print sets the
        // print error only if the sheet is still open.
        _ = Task.Run(async () =>
        {
            var outcome = await _session.SlipPrinter.PrintAsync(loc, new PrintDocument(null, doc), SlipPrinter.NewOpId(), _session.PrecheckText(), _session.Life);
            if (outcome is PrecheckOutcome.Failed) State.Update(s => s is null ? null : s with { Error = "print" });
        });
    }

    public void OpenPortal()
    {
        if (State.Value?.Settings.PortalUrl is { Length: > 0 } url && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            _openUrl(url);
    }

    /// <summary>Сохраняет настройки точки (пустые поля — не заданы).</summary>
    public async Task SaveSettingsAsync(TaxFreeSettings settings)
    {
        // Needs configure rights and no other save in progress.
        if (State.Value is not { SavingSettings: false, CanConfigure: true } ui || Location is not { } loc) return;
        // Blank text fields become null, and a minimum total of zero or less means no minimum: 0
        // is stored as null.
        static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        var s = settings with
        {
            OperatorName = Blank(settings.OperatorName), MerchantId = Blank(settings.MerchantId), PortalUrl = Blank(settings.PortalUrl),
            MinTotal = settings.MinTotal is > 0 ? settings.MinTotal : null,
        };
        State.Value = ui with { SavingSettings = true, Error = null };
        try
        {
            await _session.StaffApi.PostAsync("/rpc/" + Journal(loc), new JsonObject
            {
                ["action"] = "settings", ["enabled"] = s.Enabled, ["operator"] = s.Operator, ["operatorName"] = s.OperatorName,
                ["merchantId"] = s.MerchantId, ["portalUrl"] = s.PortalUrl, ["minTotal"] = s.MinTotal, ["minIncludesVat"] = s.MinIncludesVat,
            }, _session.Life);
            // On success the saved values become the sheet's settings directly, without reloading
            // the journal, and the sheet returns to the issue tab.
            State.Update(x => x is null ? null : x with { SavingSettings = false, Settings = s, Tab = "issue" });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _session.Log.Warn("taxFree", "настройки не сохранены", ex);
            State.Update(x => x is null ? null : x with { SavingSettings = false, Error = "save" });
        }
    }

    /// <summary>Чеки точки (новые первыми) с отметками и настройки точки; выбранный чек — прежний или последняя продажа.</summary>
    async Task LoadAsync(string loc, string? keep)
    {
        try
        {
            // Each journal record's body is one event; records without an object body are skipped.
            var events = ((await _session.StaffApi.GetAsync("/rpc/" + Journal(loc), _session.Life))?.AsArray() ?? [])
                .Select(r => r?["body"] as JsonObject).OfType<JsonObject>().ToList();
            // The last settings event wins, and without one the defaults apply. Missing fields
            // default to disabled, operator other, and a minimum that includes VAT.
            var settings = events.LastOrDefault(e => (string?)e["action"] == "settings") is { } st
                ? new TaxFreeSettings
                {
                    Enabled = (bool?)st["enabled"] ?? false, Operator = (string?)st["operator"] ?? "other", OperatorName = (string?)st["operatorName"],
                    MerchantId = (string?)st["merchantId"], PortalUrl = (string?)st["portalUrl"], MinTotal = (decimal?)st["minTotal"],
                    MinIncludesVat = (bool?)st["minIncludesVat"] ?? true,
                }
                : new TaxFreeSettings();
            // Each receipt gets its mark from the events carrying its id.
            var receipts = (await _session.Controller.LoadReceiptsAsync(loc, _session.Life))
                .Select(r => new TaxFreeReceipt(r, MarkOf(events, r.Id))).ToList();
            // Keeps the previously chosen receipt if it is still in the list; otherwise takes the
            // first sale receipt in list order.
            var chosen = receipts.FirstOrDefault(r => r.Id == keep) ?? receipts.FirstOrDefault(r => r.Source.Type == "sale");
            // Equal settings, by record equality, keep the existing instance instead of storing a
            // new one.
            State.Update(s => s is null ? null : s with
            {
                ListLoading = false, Busy = null, Receipts = receipts, Receipt = chosen, ReceiptId = chosen?.Id,
                Settings = s.Settings == settings ? s.Settings : settings,
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _session.Log.Warn("taxFree", "чеки смены", ex);
            // A failed load keeps the earlier receipts (or an empty list) and clears the loading
            // and busy flags.
            State.Update(s => s is null ? null : s with { ListLoading = false, Busy = null, Receipts = s.Receipts ?? [], Error = "load" });
        }
    }

    /// <summary>Отметка чека по журналу: последняя выдача и аннулирование после неё.</summary>
    static TaxFreeMark? MarkOf(IReadOnlyList<JsonObject> events, string receiptId)
    {
        // Events for this receipt, in journal order.
        var mine = events.Where(e => (string?)e["receiptId"] == receiptId).ToList();
        // Only the last issue counts, and a void matters only if it comes after that issue.
        // Example: issue, void, issue gives an issued mark with no void. Issue, void gives Issued
        // false, with the void's time and reason.
        if (mine.FindLastIndex(e => (string?)e["action"] == "issue") is var i and >= 0)
        {
            var e = mine[i];
            var voided = mine.Skip(i + 1).LastOrDefault(x => (string?)x["action"] == "void");
            // Missing fields get defaults, and line entries that are not integers become -1.
            return new TaxFreeMark(voided is null, (string?)e["kind"] ?? "operator", (string?)e["operator"] ?? "other", (string?)e["formNumber"] ?? "",
                (string?)e["issuedAt"] ?? "", (double?)e["goodsTotal"] ?? 0, (double?)e["vatTotal"] ?? 0, (string?)e["passportCountry"] ?? "",
                (string?)e["passportLast4"], (e["lines"]?.AsArray() ?? []).Select(n => (int?)n ?? -1).ToList())
            {
                VoidedAt = (string?)voided?["voidedAt"], VoidReason = (string?)voided?["reason"],
            };
        }
        return null;
    }

    /// <summary>Номер документа точки: точка, номер чека, время выдачи.</summary>
    static string DocumentNumber(TaxFreeReceipt r) =>
        "TF-" + r.Number.ToString(CultureInfo.InvariantCulture) + "-" + DateTimeOffset.UtcNow.ToString("yyMMddHHmm", CultureInfo.InvariantCulture);
}
