/*
 * Drives a two-tab tax-free sheet from model state. Attach listens for state changes on the
 * shell's dispatcher: a null state closes the sheet, the first non-null state creates and opens
 * it, and every state goes to Render. Render clears per-receipt input when the receipt changes and
 * reloads the settings draft when a different settings object arrives. Rerender then rebuilds the
 * body from scratch on each call, reusing the same long-lived input controls so typed values
 * survive. Validation messages stay hidden until an issue, print or reprint attempt sets _touched.
 */
using System.Globalization;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money.TaxFree;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Vergisiz satış (tax free) sayfası, iki sekmeli. Fatura kes sekmesinde fiş seçilir,
/// turist bilgileri girilir, kontroller gösterilir ve yazdırma ya da operatör akışı yürür.
/// Ayarlar sekmesinde operatör, eşik ve portal ayarları yapılır.
/// </summary>
internal sealed class TaxFreeView : UserControl, IPosSheet
{
    /// <summary>
    /// Supplies the texts and every action the sheet triggers, such as pick, print, issue, void,
    /// save and dismiss.
    /// </summary>
    readonly PosTaxFreeModel _model;
    /// <summary>
    /// These inputs are created once and re-parented on each redraw, so their text and selection
    /// carry across rerenders.
    /// </summary>
    readonly TextBox _pick, _name, _passport, _form;
    readonly TextBox _opName, _merchant, _portal, _min;
    readonly ComboBox _passportCountry, _residence, _operator;
    readonly CheckBox _enabled, _minVat;
    readonly StackPanel _body;
    readonly ContentControl _footer;
    /// <summary>
    /// Holds the last state given to Render; Rerender does nothing while it is null, and CanDismiss
    /// reads it.
    /// </summary>
    TaxFreeUi? _ui;
    /// <summary>
    /// Identifies the receipt that the form number and _touched belong to; a different id clears
    /// both in Render.
    /// </summary>
    string? _receiptId;
    /// <summary>
    /// Set by any issue, print or reprint attempt; until then error texts are hidden and typing
    /// does not trigger a redraw.
    /// </summary>
    bool _touched;
    /// <summary>
    /// The comparison is by reference, so a new settings instance with equal values still reloads
    /// the draft and discards unsaved edits.
    /// </summary>
    TaxFreeSettings? _draftBase;  // taslağın yüklendiği ayar seti; farklı bir set gelince taslak yeniden yüklenir

    /// <summary>Model durumu değiştikçe sayfayı açar, günceller ya da kapatır.</summary>
    public static void Attach(PosShell shell, PosTaxFreeModel model)
    {
        // Captured by the handler below, so each Attach call keeps at most one open view for its
        // model.
        TaxFreeView? view = null;
        // The handler runs through BeginInvoke on the shell's dispatcher, so the UI is only
        // touched there and states are applied in queue order.
        model.State.Changed += ui => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            // The captured view is cleared before closing, so a later non-null state builds and
            // opens a fresh view.
            if (ui is null) { if (view is { } v) { view = null; shell.Close(v); } return; }
            if (view is null)
            {
                view = new TaxFreeView(model);
                shell.Open(view, "tax-free", SheetPlacement.Right, 640);
            }
            // Both a newly opened view and an existing one receive the latest state.
            view.Render(ui);
        });
    }

    /// <summary>
    /// Ülke listesi, sistemin tanıdığı bölgelerden alınır ve yalnız iki harfli ISO kodlarını
    /// içerir. Liste, verilen dilin kurallarına göre büyük/küçük harf duyarsız sıralanır.
    /// </summary>
    internal static IReadOnlyList<(string Code, string Name)> Countries(string locale)
    {
        // The chosen culture controls both the language of the region names and the sort order.
        CultureInfo language;
        // An unknown or malformed locale falls back to invariant ordering instead of throwing.
        try { language = CultureInfo.GetCultureInfo(locale); } catch (CultureNotFoundException) { language = CultureInfo.InvariantCulture; }
        // Many cultures share one region, so each code appears once; its name is in the given
        // language (the region as that language writes it), in English when it has none.
        var established = new Dictionary<string, string>(StringComparer.Ordinal);
        // Several cultures share a region; for example en-US and es-US both give "US", and the
        // second is skipped by the ContainsKey check below.
        foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            RegionInfo region;
            // CultureNotFoundException derives from ArgumentException, so this catch also covers
            // names RegionInfo cannot build; such cultures are skipped.
            try { region = new RegionInfo(culture.Name); } catch (ArgumentException) { continue; }
            var code = region.TwoLetterISORegionName;
            // Drops codes that are not exactly two letters, such as numeric region codes, as well
            // as codes already recorded.
            if (code.Length != 2 || !char.IsLetter(code[0]) || !char.IsLetter(code[1]) || established.ContainsKey(code)) continue;
            try { established[code] = new RegionInfo(language.TwoLetterISOLanguageName + "-" + code).NativeName; }
            catch (ArgumentException) { established[code] = region.EnglishName; }
        }
        // Sorts by display name, not by code, using a case-insensitive comparer for the given
        // language; each code stays paired with its name.
        return established.Select(kv => (kv.Key, kv.Value)).OrderBy(x => x.Value, StringComparer.Create(language, true)).ToList();
    }

    /// <summary>
    /// The first item is a placeholder tagged with an empty string, so Picked returns "" until a
    /// real country is chosen.
    /// </summary>
    static ComboBox CountryBox(string testId, string label, PosTaxFreeTexts t, IReadOnlyList<(string Code, string Name)> countries)
    {
        var box = new ComboBox { MinHeight = 48, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetAutomationId(box, Ux.Id(testId));
        AutomationProperties.SetName(box, label);
        box.Items.Add(new ComboBoxItem { Content = t.CountryPlaceholder, Tag = "" });
        foreach (var (code, name) in countries) box.Items.Add(new ComboBoxItem { Content = name, Tag = code });
        box.SelectedIndex = 0;
        return box;
    }

    /// <summary>
    /// Returns the selected item's string tag, or "" when nothing is selected or the tag is not a
    /// string.
    /// </summary>
    static string Picked(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    TaxFreeView(PosTaxFreeModel model)
    {
        _model = model;
        var t = model.T;
        // The country list is built once per view from the UI culture current at construction.
        var countries = Countries(Thread.CurrentThread.CurrentUICulture.Name);
        // Receipt number entry, limited to nine characters; Enter and the arrow button both go
        // through ChoosePick.
        _pick = Ux.Input(Ux.Id("pos-tax-free-pick"), t.PickOther, "", true, maxLength: 9);
        _pick.KeyDown += (_, e) =>
        {
            if (e.Key != Avalonia.Input.Key.Enter) return;
            // Marks Enter as handled so the key press is not processed further once the pick has
            // been attempted.
            e.Handled = true;
            ChoosePick();
        };
        // Yazdıkça yeniden çiz: git düğmesinin etkin olup olmadığı metne bağlı.
        _pick.TextChanged += (_, _) => Rerender();
        _name = Ux.Input(Ux.Id("pos-tax-free-name"), t.TouristName, "", maxLength: 80);
        _passport = Ux.Input(Ux.Id("pos-tax-free-passport"), t.TouristPassport, "", maxLength: 30);
        _form = Ux.Input(Ux.Id("pos-tax-free-form-number"), t.FormNumber, "", maxLength: 40);  // uygunluk denetimine bkz FormNumberOk
        _passportCountry = CountryBox("pos-tax-free-passport-country", t.PassportCountry, t, countries);
        _residence = CountryBox("pos-tax-free-residence", t.ResidenceCountry, t, countries);
        _opName = Ux.Input(Ux.Id("pos-tax-free-set-operator-name"), t.SetOperatorName, "", maxLength: 60);
        _merchant = Ux.Input(Ux.Id("pos-tax-free-set-merchant"), t.SetMerchantId, "", maxLength: 60);
        _portal = Ux.Input(Ux.Id("pos-tax-free-set-portal"), t.SetPortalUrl, "", maxLength: 300);
        // Kept as text; it is parsed into a decimal only when the settings are saved.
        _min = Ux.Input(Ux.Id("pos-tax-free-set-min"), t.SetMinTotal, "", numeric: true, maxLength: 12);
        _operator = new ComboBox { MinHeight = 48, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetAutomationId(_operator, Ux.Id("pos-tax-free-set-operator"));
        AutomationProperties.SetName(_operator, t.SetOperator);
        _operator.SelectionChanged += (_, _) => Rerender();  // gösterilen ayar alanları operatöre göre değişir
        _enabled = new CheckBox { Content = t.SetEnabled };
        AutomationProperties.SetAutomationId(_enabled, Ux.Id("pos-tax-free-set-enabled"));
        _minVat = new CheckBox { Content = t.SetMinIncludesVat };
        AutomationProperties.SetAutomationId(_minVat, Ux.Id("pos-tax-free-set-min-vat"));
        // Hata yazıları ancak bir deneme yapıldıktan sonra (_touched) canlı güncellenir.
        foreach (var text in new[] { _name, _passport, _form })
            text.TextChanged += (_, _) => { if (_touched) Rerender(); };
        // The country boxes follow the same rule as the text fields: they redraw on change only
        // after an attempt.
        foreach (var box in new[] { _passportCountry, _residence })
            box.SelectionChanged += (_, _) => { if (_touched) Rerender(); };
        // _body and _footer are assigned inline here and refilled by every Rerender; the frame's
        // close action is the model's Dismiss.
        Content = PosSheet.Frame(t.Title, Ux.Group("pos-tax-free-modal", _body = new StackPanel()), model.Dismiss,
            "pos-tax-free-sheet", _footer = new ContentControl { IsTabStop = false, Focusable = false },
            closeTestId: "pos-tax-free-x");
    }

    /// <summary>
    /// Before any state arrives the sheet can always close; afterwards closing is refused while an
    /// operation is busy or settings are being saved.
    /// </summary>
    public bool CanDismiss => _ui is null || (_ui.Busy is null && !_ui.SavingSettings);
    public void OnClosed() => _model.Dismiss();

    /// <summary>
    /// Stores the state first so every Rerender triggered during draft loading already sees it.
    /// </summary>
    void Render(TaxFreeUi ui)
    {
        _ui = ui;
        // A new receipt clears the form number and hides errors, so input and messages from the
        // previous receipt do not carry over.
        if (ui.ReceiptId != _receiptId)
        {
            _receiptId = ui.ReceiptId;
            _form.Text = "";
            _touched = false;
        }
        // When the same settings object comes back, for example with only the busy flag changed,
        // the user's unsaved settings edits are left in place.
        if (_draftBase is null || !ReferenceEquals(_draftBase, ui.Settings))
        {
            // Ayar seti değiştiyse taslak yeniden yüklenir.
            _draftBase = ui.Settings;
            LoadDraft(ui);
        }
        Rerender();
    }

    /// <summary>Ayar taslağı = kurum kaydı; üstte başka ayar seti gelince yeniden işlenir.</summary>
    void LoadDraft(TaxFreeUi ui)
    {
        var t = _model.T;
        var s = ui.Settings;
        _enabled.IsChecked = s.Enabled;
        // The operator choices depend on the country and are rebuilt whenever the draft is
        // reloaded.
        _operator.Items.Clear();
        foreach (var id in PosTaxFree.OperatorsFor(ui.Country))
            _operator.Items.Add(new ComboBoxItem { Content = PosTaxFreeModel.OperatorLabel(t, id), Tag = id });
        // IndexOf gives -1 when the saved operator is not offered for this country; Math.Max then
        // selects the first entry. This can raise SelectionChanged and an early Rerender, and
        // Render's final Rerender draws the finished state.
        _operator.SelectedIndex = Math.Max(0, PosTaxFree.OperatorsFor(ui.Country).ToList().IndexOf(s.Operator));
        _opName.Text = s.OperatorName ?? "";
        _merchant.Text = s.MerchantId ?? "";
        _portal.Text = s.PortalUrl ?? "";
        // Formats with invariant culture and at most two decimals, for example 75 as "75" and
        // 1000.5 as "1000.5", which the save parser reads back unchanged.
        _min.Text = s.MinTotal is { } min ? min.ToString("0.##", CultureInfo.InvariantCulture) : "";
        _minVat.IsChecked = s.MinIncludesVat;
    }

    /// <summary>
    /// Takes a fresh snapshot of the inputs on each call; an unchosen country comes through as "".
    /// </summary>
    TaxFreeTourist Tourist() => new(_name.Text ?? "", _passport.Text ?? "", Picked(_passportCountry), Picked(_residence));

    void ChoosePick()
    {
        // The input is cleared only when Pick reports success, so a number that was not found
        // stays on screen for correction.
        if (_model.Pick(_pick.Text ?? "")) _pick.Text = "";
    }

    /// <summary>
    /// Her çizimde yeniden kullanılan kontrolü önceki kapsayıcısından çıkar.
    /// </summary>
    static void Detach(Control el)
    {
        // An Avalonia control can have only one parent, so each reused control is removed from its
        // previous container before it is placed again.
        if (el.Parent is Panel p) p.Children.Remove(el);
        else if (el.Parent is Decorator d) d.Child = null;
        else if (el.Parent is ContentControl c) c.Content = null;
    }

    /// <summary>
    /// Replaces the whole margin with a top-only margin, which defaults to 8.
    /// </summary>
    static Control Spaced(Control? el, double top = 8) { if (el is not null) el.Margin = new Avalonia.Thickness(0, top, 0, 0); return el!; }

    static string Date(string iso) => PosTaxFreeModel.Date(iso);

    void Rerender()
    {
        // Nothing is drawn until Render has supplied a state.
        if (_ui is not { } ui) return;
        var t = _model.T;
        // The hidden-tab controls are detached as well, so any of them can be placed into either
        // tab's layout.
        foreach (var shared in new Control[] { _pick, _name, _passport, _form, _passportCountry, _residence, _opName, _merchant, _portal, _min, _operator, _enabled, _minVat })
            Detach(shared);
        _body.Children.Clear();
        // The footer close button is disabled while an operation is busy, matching CanDismiss.
        _footer.Content = PosSheet.Actions(Ux.Button(t.Close, Ux.Id("pos-tax-free-close"), _model.Dismiss, ButtonKind.Quiet, ui.Busy is null));
        // Tabs appear only for users who may configure; any tab value other than "settings" draws
        // the issue tab.
        if (ui.CanConfigure) _body.Children.Add(Ux.Segmented(Ux.Id("pos-tax-free-tabs"), t.Title,
            (t.TabIssue, ui.Tab == "issue", () => _model.SetTab("issue")),
            (t.TabSettings, ui.Tab == "settings", () => _model.SetTab("settings"))));
        if (ui.Tab == "settings") RenderSettings(ui, t);
        else RenderIssue(ui, t);
    }

    void RenderIssue(TaxFreeUi ui, PosTaxFreeTexts t)
    {
        // With tax free disabled only a notice is drawn; the shortcut to settings appears only for
        // users with rights.
        if (!ui.Settings.Enabled)
        {
            var disabled = Ux.Column(8, Ux.Caption(ui.CanConfigure ? t.Disabled : t.DisabledNoRights));
            if (ui.CanConfigure) disabled.Children.Add(Ux.Button(t.OpenSettings, Ux.Id("pos-tax-free-open-settings"), () => _model.SetTab("settings")));
            _body.Children.Add(Spaced(Ux.Group("pos-tax-free-disabled", disabled)));
            return;
        }
        var receipt = ui.Receipt;
        if (receipt is not null)
        {
            // A receipt number of zero or less is shown as "—".
            _body.Children.Add(Spaced(Ux.Group("pos-tax-free-receipt",
                Ux.Text($"{PosTaxFreeTexts.Fill(t.ReceiptLine, "number", receipt.Number > 0 ? receipt.Number.ToString(CultureInfo.InvariantCulture) : "—")} · {_model.Money(receipt.Total)} · {Date(receipt.IssuedAt)}",
                    "Garvora.Text.Body", wrap: true))));
        }
        else _body.Children.Add(Spaced(Ux.Caption(ui.ListLoading ? t.Loading : t.NoReceipt)));
        // The arrow is enabled only when text is present and the receipt list is not loading;
        // since typing in _pick triggers a redraw, this state follows the input.
        var go = Ux.Button("→", Ux.Id("pos-tax-free-pick-go"), ChoosePick, ButtonKind.Quiet,
            (_pick.Text ?? "").Length > 0 && !ui.ListLoading);
        _body.Children.Add(Spaced(Ux.Labeled(t.PickOther, Ux.Split(_pick, go))));
        _pick.PlaceholderText = t.PickPlaceholder;
        if (ui.PickError) _body.Children.Add(Danger(Ux.Caption(t.PickNotFound)));
        // Without a selected receipt or the loaded receipt list, the line check, tourist form and
        // actions are skipped, but errors are still shown.
        if (receipt is null || ui.Receipts is null) { ErrorBanner(ui); return; }

        var check = PosTaxFree.Check(receipt, ui.Receipts, ui.Settings, ui.Country);
        var kind = PosTaxFree.KindOf(ui.Settings, ui.Country);
        // A mark with Issued false is drawn as voided history, and issued stays null so the
        // issuing actions below can appear again.
        var issued = receipt.Mark is { Issued: true } m ? m : null;
        if (receipt.Mark is { } mark)
        {
            // Document-type marks use the document title; other marks use the operator label, with
            // the configured operator name.
            var title = mark.Kind == "document" ? t.DocTitleDocument : PosTaxFreeModel.OperatorLabel(t, mark.Operator, ui.Settings.OperatorName);
            Control[] info =
            {
                Ux.Text(issued is not null ? t.IssuedTitle : t.HistoryVoidedTag, "Garvora.Text.Body", bold: true, wrap: true),
                Ux.Text(PosTaxFreeTexts.Fill(PosTaxFreeTexts.Fill(PosTaxFreeTexts.Fill(t.IssuedLine, "name", title), "number", mark.FormNumber), "date", Date(mark.IssuedAt)),
                    "Garvora.Text.Body", wrap: true),
                Ux.Caption(_model.Money(mark.GoodsTotal) + $" · {t.VatTotal} " + _model.Money(mark.VatTotal) + $" · {mark.PassportCountry}" + (mark.PassportLast4 is { } l4 ? " ···" + l4 : "")),
            };
            var infoBox = Ux.Column(2, info);
            // The voided line appears only for a mark that is not issued and has a void date; a
            // reason, when present, is appended.
            if (issued is null && mark.VoidedAt is { } voidedAt)
                infoBox.Children.Add(Ux.Caption(PosTaxFreeTexts.Fill(t.VoidedLine, "date", Date(voidedAt)) + (mark.VoidReason is { } r ? " · " + r : "")));
            // An active issued mark gets the warning tone and a voided one gets the info tone.
            _body.Children.Add(Spaced(Ux.Group("pos-tax-free-mark", InBanner(issued is not null ? BannerTone.Warning : BannerTone.Info, infoBox)), 12));
        }

        var lines = Ux.Column(4, new Control[] { Ux.Split(Ux.Caption(t.ColItem), Ux.Caption($"{t.ColQty} · {t.ColVat} · {t.ColTotal}")) });
        foreach (var line in check.Lines)
        {
            // An exclusion code outside this list adds no suffix, but the row is still dimmed and
            // its VAT shown as "—".
            var excl = line.Excluded switch {
                "service" => t.ExclService, "excise" => t.ExclExcise,
                "refunded" => t.ExclRefunded, "noVat" => t.ExclNoVat, _ => null };
            var name = Ux.Text(line.Name + (excl is null ? "" : " (" + excl + ")"), "Garvora.Text.Body", wrap: true);
            // VAT and its rate are shown only for included lines.
            var vat = line.Excluded is null
                ? _model.Money(line.Vat) + (line.VatRatePct is { } pct ? $" · {pct}%" : "")
                : "—";
            var detail = Ux.Text($"{line.Qty.ToString(CultureInfo.InvariantCulture)} · {vat} · {_model.Money(line.Total)}", "Garvora.Text.Body");
            var row = Ux.Split(name, detail);
            if (line.Excluded is not null) row.Opacity = 0.55;  // kapsam dışı satır soluk gösterilir
            lines.Children.Add(Spaced(row, 4));
        }
        lines.Children.Add(Spaced(Ux.Split(Ux.Text(t.GoodsTotal, "Garvora.Text.Body", bold: true, wrap: true),
            Ux.Row(Ux.Group("pos-tax-free-goods", Ux.Text(_model.Money(check.GoodsTotal), "Garvora.Text.Body", bold: true)), Ux.Text(" · ", "Garvora.Text.Body"),
                Ux.Group("pos-tax-free-vat", Ux.Text(_model.Money(check.VatTotal), "Garvora.Text.Body", bold: true)))), 6));
        _body.Children.Add(Spaced(Ux.Group("pos-tax-free-lines", lines), 12));

        // Picks the with-VAT or without-VAT wording for the threshold amount, or the no-threshold
        // text when the check returns none.
        var th = check.Threshold is { } tv
            ? PosTaxFreeTexts.Fill(tv.WithVat ? t.ThresholdWithVat : t.ThresholdNoVat, "amount", _model.Money(tv.Amount))
            : t.ThresholdNone;
        _body.Children.Add(Spaced(Ux.Group("pos-tax-free-threshold", Ux.Caption(th)), 4));
        if (check.Approx) _body.Children.Add(Ux.Banner(t.ApproxNote, BannerTone.Warning));

        // A block code outside this list produces no banner.
        var block = check.Block switch { "not_sale" => t.BlockNotSale, "pending" => t.BlockPending,
            "no_lines" => t.BlockNoLines, "below_min" => t.BlockBelowMin, _ => null };
        if (block is not null) _body.Children.Add(Spaced(Ux.Banner(block, BannerTone.Warning, Ux.Id("pos-tax-free-block")), 8));

        // Errors are computed on every redraw but only shown through Err, which returns nothing
        // until _touched is set.
        var errs = PosTaxFree.Validate(Tourist(), kind, ui.Country);
        // Turist bilgileri yalnız uygun ya da kesilmiş fişte gösterilir.
        if (check.Ok || issued is not null)
        {
            var touristForm = Ux.Column(4, new Control[]
            {
                Ux.Text(t.TouristTitle, "Garvora.Text.Body", bold: true, wrap: true),
                Ux.Labeled(t.TouristName, _name),
            });
            // The Latin-name hint appears only when the country rule explicitly sets LatinName to
            // true.
            if (PosTaxFree.RuleOf(ui.Country)?.LatinName is true) touristForm.Children.Add(Ux.Caption(t.TouristNameHintLatin));
            if (Err("name") is { } nameErr) touristForm.Children.Add(Danger(Ux.Caption(nameErr)));
            touristForm.Children.Add(Ux.Labeled(t.TouristPassport, _passport));
            if (Err("passport") is { } passErr) touristForm.Children.Add(Danger(Ux.Caption(passErr)));
            touristForm.Children.Add(Ux.Labeled(t.PassportCountry, _passportCountry));
            if (Err("passportCountry") is { } cErr) touristForm.Children.Add(Danger(Ux.Caption(cErr)));
            touristForm.Children.Add(Ux.Labeled(t.ResidenceCountry, _residence));
            touristForm.Children.Add(Ux.Caption(t.PrivacyNote));

            _body.Children.Add(Spaced(Ux.Group("pos-tax-free-tourist", touristForm), 12));
            // Maps validator codes to texts; any code not listed here is shown as the country
            // error.
            string? Err(string k) => _touched && errs.TryGetValue(k, out var e) ? e switch
            {
                "name" => t.ErrName, "nameLatin" => t.ErrNameLatin, "passport" => t.ErrPassport, "eaeu" => t.ErrEaeu, _ => t.ErrCountry,
            } : null;
        }

        // Only one action block is drawn: reprint and void for an active issued mark, the document
        // flow for an eligible receipt of document kind, or the operator flow for other eligible
        // receipts.
        if (issued is not null)
        {
            _body.Children.Add(Spaced(Ux.Caption(t.ReprintHint)));
            _body.Children.Add(Spaced(Ux.Wrap(
                Ux.Button("🖨️ " + t.Reprint, Ux.Id("pos-tax-free-reprint"), () =>
                {
                    _touched = true;
                    // Validates against the kind stored on the mark; on failure it only redraws,
                    // which now shows the errors because _touched is set.
                    if (PosTaxFree.Validate(Tourist(), issued.Kind, ui.Country).Count > 0) { Rerender(); return; }
                    // Reprints only the lines recorded on the mark, with the stored totals, form
                    // number and issue time, not the current check totals.
                    _model.Print(receipt, check.Lines.Where(l => issued.Lines.Contains(l.Idx)).ToList(), issued.GoodsTotal, issued.VatTotal, check.Approx, issued.Kind, Tourist(), issued.FormNumber, issued.IssuedAt);
                }),
                Ux.Button(ui.Busy == "void" ? "…" : t.VoidButton, Ux.Id("pos-tax-free-void"), () => _ = VoidAsync(issued), ButtonKind.Danger, ui.Busy is null)), 4));
        }
        else if (check.Ok && kind == "document")
        {
            _body.Children.Add(Spaced(Ux.Text(t.DocumentFlow, "Garvora.Text.Body", wrap: true), 8));
            _body.Children.Add(Ux.Caption(t.DocumentLegal));
            _body.Children.Add(Spaced(Ux.Button(ui.Busy == "issue" ? "…" : "🧾 " + t.IssueDocument, Ux.Id("pos-tax-free-issue"), Issue, ButtonKind.Primary, ui.Busy is null), 8));
        }
        else if (check.Ok)
        {
            _body.Children.Add(Spaced(Ux.Text(t.OperatorFlow, "Garvora.Text.Body", wrap: true), 8));
            // Prints the operator sheet from the current eligible goods and totals without a form
            // number; invalid tourist data only triggers a redraw to show errors.
            var actions = Ux.Wrap(Ux.Button("🖨️ " + t.PrintSheet, Ux.Id("pos-tax-free-print-sheet"), () => { _touched = true; if (Tourist() is { } tr && PosTaxFree.Validate(tr, "operator", ui.Country).Count == 0) _model.Print(receipt, check.Goods, check.GoodsTotal, check.VatTotal, check.Approx, "operator", tr); else Rerender(); }));
            if (ui.Settings.PortalUrl is not null) actions.Children.Add(Ux.Button("↗ " + t.OpenPortal, Ux.Id("pos-tax-free-portal"), () => _model.OpenPortal(), ButtonKind.Quiet));
            _body.Children.Add(Spaced(actions, 4));
            _body.Children.Add(Spaced(Ux.Labeled(t.FormNumber, _form)));
            // After an attempt, the same hint is shown in the danger colour when FormNumberOk
            // rejects the entered number.
            _body.Children.Add(_touched && !PosTaxFree.FormNumberOk(_form.Text ?? "") ? Danger(Ux.Caption(t.FormNumberHint)) : Ux.Caption(t.FormNumberHint));
            // Recording the operator's form number uses the same Issue path as the document flow.
            _body.Children.Add(Spaced(Ux.Button(ui.Busy == "issue" ? "…" : t.RecordForm, Ux.Id("pos-tax-free-record"), Issue, ButtonKind.Primary, ui.Busy is null)));
        }

        // Errors go last so they appear below whichever action block was drawn.
        ErrorBanner(ui);
    }

    void ErrorBanner(TaxFreeUi ui)
    {
        if (ui.Error is { } err) _body.Children.Add(Spaced(Ux.Banner(_model.ErrorText(err), BannerTone.Error, Ux.Id("pos-tax-free-error")), 8));
    }

    /// <summary>
    /// Sets _touched and redraws first so validation messages appear, then passes the tourist
    /// snapshot and form number to the model.
    /// </summary>
    void Issue() { _touched = true; Rerender(); _model.IssueAsync(Tourist(), _form.Text ?? ""); }

    /// <summary>
    /// Asks for confirmation and then a reason in two dialogs; cancelling either one returns
    /// without calling the model.
    /// </summary>
    async Task VoidAsync(TaxFreeMark issued)
    {
        var t = _model.T;
        var confirmMessage = Ux.Caption(PosTaxFreeTexts.Fill(t.VoidConfirm, "number", issued.FormNumber));
        if (!await GarvoraDialogs.ShowAsync(this, new GarvoraDialog { Title = t.Title, Content = confirmMessage,
                PrimaryText = t.VoidButton, SecondaryText = t.Close, PrimaryTestId = Ux.Id("pos-tax-free-void-confirm"),
                SecondaryTestId = Ux.Id("pos-tax-free-void-cancel") }.TestId("pos-tax-free-void-dialog"))) return;
        var reason = Ux.Input(Ux.Id("pos-tax-free-void-reason"), t.VoidReason, "", maxLength: 200);
        if (!await GarvoraDialogs.ShowAsync(this, new GarvoraDialog { Title = t.VoidReason, Content = reason,
                PrimaryText = t.VoidButton, SecondaryText = t.Close, PrimaryTestId = Ux.Id("pos-tax-free-void-reason-ok"),
                SecondaryTestId = Ux.Id("pos-tax-free-void-reason-cancel") }.TestId("pos-tax-free-void-reason-dialog"))) return;
        await _model.VoidAsync(reason.Text);
    }

    void RenderSettings(TaxFreeUi ui, PosTaxFreeTexts t)
    {
        var rule = PosTaxFree.RuleOf(ui.Country);
        // Uses the operator picked in the unsaved draft when there is one, so the fields below
        // follow the combo box before saving.
        var op = Picked(_operator) is { Length: > 0 } picked ? picked : ui.Settings.Operator;
        var panel = Ux.Column(6,
            _enabled, Ux.Caption(t.SetEnabledHint),
            Ux.Labeled(t.SetOperator, _operator));
        // "self" shows only a hint, "other" also asks for a name, and every operator except "self"
        // shows the merchant and portal fields.
        if (op == "self") panel.Children.Add(Ux.Caption(t.SetSelfHint));
        if (op == "other") panel.Children.Add(Ux.Labeled(t.SetOperatorName, _opName));
        if (op != "self")
        {
            panel.Children.Add(Ux.Labeled(t.SetMerchantId, _merchant));
            panel.Children.Add(Ux.Labeled(t.SetPortalUrl, _portal));
            panel.Children.Add(Ux.Caption(t.SetPortalUrlHint));
        }
        panel.Children.Add(Ux.Labeled(t.SetMinTotal, _min));
        panel.Children.Add(Ux.Caption(t.SetMinTotalHint));
        panel.Children.Add(_minVat);
        // A verified rule with a minimum shows that amount in the sheet's currency along with its
        // source; otherwise only an unverified note naming the source is shown.
        if (rule is not null) panel.Children.Add(Ux.Group("pos-tax-free-country-rule", Ux.Caption(
            rule is { Verified: true, MinTotal: { } min }
                ? PosTaxFreeTexts.Fill(PosTaxFreeTexts.Fill(t.SetCountryRule, "amount", _model.Money(min, ui.Currency)), "name", rule.Source)
                : PosTaxFreeTexts.Fill(t.SetCountryRuleUnverified, "name", rule.Source))));
        panel.Children.Add(Ux.Caption(t.SetNoApi));
        panel.Children.Add(Ux.Button(ui.SavingSettings ? "…" : t.Save, Ux.Id("pos-tax-free-set-save"), () =>
        {
            // A comma is read as a decimal point, so "150,50" parses as 150.50; empty or
            // unparsable text saves a null minimum.
            decimal? minTotal = decimal.TryParse((_min.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed : null;
            // Copies the current settings and overrides only the draft fields; empty text fields
            // are saved as "", and fields hidden for the chosen operator still save their draft
            // values.
            _model.SaveSettingsAsync(ui.Settings with
            {
                Enabled = _enabled.IsChecked == true,
                Operator = op, OperatorName = _opName.Text ?? "", MerchantId = _merchant.Text ?? "", PortalUrl = _portal.Text ?? "",
                MinTotal = minTotal,
                MinIncludesVat = _minVat.IsChecked == true,
            });
        }, ButtonKind.Primary, !ui.SavingSettings));
        _body.Children.Add(Spaced(Ux.Group("pos-tax-free-settings", panel)));
    }

    /// <summary>
    /// Applies the danger colour through a resource key and returns the same block, so it can be
    /// used inline.
    /// </summary>
    static TextBlock Danger(TextBlock t)
    {
        Ux.Res(t, TextBlock.ForegroundProperty, "Pos.DangerText");
        return t;
    }

    /// <summary>İçeriği bir bannerın çerçevesine yerleştirir; banner Border değilse içerik olduğu gibi döner.</summary>
    static Control InBanner(BannerTone tone, Control content)
    {
        // The banner is created with a single space only to obtain its frame; that placeholder is
        // then replaced by the real content.
        Border? shell = Ux.Banner(" ", tone) as Border;
        if (shell is null) return content;
        shell.Child = content;
        return shell;
    }
}
