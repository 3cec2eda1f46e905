/*
 * Reads and writes the v2 engine settings of the selected document kind. Most setters turn a
 * nullable value into a JSON node at a dotted path and pass it to SetOrReset, so null clears the
 * field on the level being edited and a value is stored there. Getters read the effective value,
 * merged over the levels, and fall back to catalog defaults or empty records. Codes live as one
 * JSON array that is read, changed as a list and written back whole. CodeError checks each code
 * against catalog limits and the names in CodeFields.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

/// <summary>Поля движка v2 шаблона: коды, блоки по частям, кухонный чек, автопечать по каналам и оплате,
/// отступы, разметка, запасной принтер, сигнал, ящик, отрез; размер текста по частям.</summary>
public sealed partial class PosPrintDocsModel
{
    /// <summary>
    /// False both when the kind has no definition and when its V2 list lacks the field.
    /// </summary>
    public bool HasV2(string field) => Def(Ui.Kind)?.V2.Contains(field) == true;

    /// <summary>
    /// Prefixes "v2.", so "feedTop" looks up "v2.feedTop", which the texts give as "Blank lines
    /// before".
    /// </summary>
    public string V2FieldTitle(string field) => Title("v2." + field);

    public string V2EnumText(string key) => Title(key);

    /// <summary>null — убрать поле с редактируемого уровня (как выше), иначе задать.</summary>
    private void SetOrReset(string path, JsonNode? value)
    {
        // Only a C# null resets. bool? and int? arguments reach here through JsonNode's implicit
        // conversions, which give null for a null value, so SetBeep(null) resets the field.
        if (value is null) ResetField(path);
        else SetValue(path, value);
    }

    /// <summary>
    /// Clamped to 0–20 lines: 35 is stored as 20, -3 as 0, and null resets.
    /// </summary>
    public void SetFeedTop(int? lines) => SetOrReset("feedTop", lines is { } n ? Math.Clamp(n, 0, 20) : null);

    public void SetMarkup(bool? on) => SetOrReset("markup", on);

    public void SetFallback(PrintDocFallback? fb) =>
        SetOrReset("fallback", fb is null ? null : new JsonObject { ["deviceId"] = fb.DeviceId, ["bridgeId"] = fb.BridgeId, ["name"] = fb.Name });

    public void SetBeep(bool? on) => SetOrReset("beep", on);

    public void SetDrawer(bool? on) => SetOrReset("drawer", on);

    public void SetCut(string? cut) => SetOrReset("cut", cut);

    /// <summary>
    /// Clamped to 0–240 minutes, so 300 becomes 240.
    /// </summary>
    public void SetPrepLead(int? minutes) => SetOrReset("prepLead", minutes is { } n ? Math.Clamp(n, 0, 240) : null);

    public PrintDocKitchen KitchenValue => Effective()?.Kitchen ?? new PrintDocKitchen("", "", "", "", null, null, null);

    /// <summary>
    /// Applies the change to the effective kitchen settings and writes the whole object to the
    /// edited level with SetValue. Values inherited from above are therefore stored here too, and
    /// there is no reset path.
    /// </summary>
    public void SetKitchen(Func<PrintDocKitchen, PrintDocKitchen> change) => SetValue("kitchen", change(KitchenValue).ToJson());

    public PrintDocAutoWhen AutoWhenValue => Effective()?.AutoWhen ?? new PrintDocAutoWhen(null, null, null, null);

    /// <summary>Канал (payMethod=false) или способ оплаты в условии автопечати; пустой список — условие снято.</summary>
    public void ToggleAutoWhen(bool payMethod, string value, bool on)
    {
        var path = payMethod ? "autoWhen.payMethods" : "autoWhen.channels";
        var cur = (payMethod ? AutoWhenValue.PayMethods : AutoWhenValue.Channels) ?? [];
        // Removing the value first keeps the list free of duplicates. Switching on a value already
        // present moves it to the end: channels [hall, delivery] with (hall, on) become [delivery,
        // hall]. The starting list is the effective one and may come from a level above.
        var next = cur.Where(x => x != value).Concat(on ? [value] : []).ToList();
        SetOrReset(path, next.Count == 0 ? null : new JsonArray(next.Select(x => (JsonNode?)x).ToArray()));
    }

    public void SetAutoSkipDigital(bool? on) => SetOrReset("autoWhen.skipIfDigital", on);

    public void SetAutoAsk(bool? on) => SetOrReset("autoWhen.ask", on);

    public IReadOnlyList<PrintDocV2BlockDef> V2Blocks() => Def(Ui.Kind)?.V2Blocks ?? [];

    /// <summary>Название блока и часть документа, где он стоит.</summary>
    public (string, string) V2BlockInfo(string id) => V2Blocks().FirstOrDefault(b => b.Id == id) is { } b ? (Title(b.Title), b.Part) : (id, "");

    /// <summary>Значение блока: заданное на уровнях, иначе умолчание каталога (null — без умолчания).</summary>
    public bool? V2BlockValue(string id) => (bool?)Effective()?.Value("blocks." + id) ?? V2Blocks().FirstOrDefault(b => b.Id == id)?.Default;

    /// <summary>
    /// Null removes this level's value, so V2BlockValue falls back to the levels above or to the
    /// catalog default.
    /// </summary>
    public void SetV2Block(string id, bool? on) => SetOrReset("blocks." + id, on);

    public string? FontPartValue(string part) => (string?)Effective()?.Value("font.parts." + part);

    public void SetFontPart(string part, string? size) => SetOrReset("font.parts." + part, size);

    // ---------- графические коды ----------

    public IReadOnlyList<PrintCode> Codes() => Effective()?.Codes ?? [];

    /// <summary>
    /// Always writes the whole array. Removing the last code stores an empty array on this level
    /// rather than resetting the field.
    /// </summary>
    private void SetCodes(IEnumerable<PrintCode> codes) => SetValue("codes", new JsonArray(codes.Select(c => (JsonNode?)c.ToJson()).ToArray()));

    /// <summary>Поля, которые можно вставить в значение кода, с пояснением.</summary>
    public IReadOnlyList<(string, string)> CodeVars() => CodeFields.Select(f => (f, Title("codeVar." + f))).ToList();

    /// <summary>
    /// The only names accepted inside {…} in a code value. CodeVars lists them and CodeError
    /// rejects any other.
    /// </summary>
    private static readonly string[] CodeFields = ["number", "order", "total", "date", "table", "location"];

    /// <summary>Готовые коды: QR с номером чека, штрихкод номера заказа.</summary>
    public IReadOnlyList<(string, string)> CodePresets() => [("receiptQr", Title("codePreset.receiptQr")), ("orderBarcode", Title("codePreset.orderBarcode"))];

    public void AddCode(string presetId)
    {
        var codes = Codes();
        // At the catalog's CodesMax the call does nothing.
        if (codes.Count >= PosPrintDocCatalog.Current.V2.CodesMax) return;
        // Any preset id other than "orderBarcode" yields the receipt-number QR code.
        var add = presetId == "orderBarcode"
            ? new PrintCode("barcode", "{order}", "bottom", null, "m", "center")
            : new PrintCode("qr", "{number}", "bottom", null, "m", "center");
        SetCodes([.. codes, add]);
    }

    public void EditCode(int index, Func<PrintCode, PrintCode> change)
    {
        var codes = Codes().ToList();
        // An index outside the list is ignored and nothing is written.
        if (index < 0 || index >= codes.Count) return;
        codes[index] = change(codes[index]);
        SetCodes(codes);
    }

    public void RemoveCode(int index)
    {
        var codes = Codes().ToList();
        if (index < 0 || index >= codes.Count) return;
        codes.RemoveAt(index);
        SetCodes(codes);
    }

    public string CodeKindTitle(string kind) => Title("codeKind." + kind);

    public bool HasCodeErrors => Codes().Any(c => CodeError(c) != null);

    /// <summary>Почему код не напечатать; null — напечатается. Пустое значение, слишком длинное, неизвестное поле
    /// {x}, штрихкод не из печатных латинских знаков (code128).</summary>
    public static string? CodeError(PrintCode c)
    {
        // Messages come in the current UI language through ForLocale.
        var t = PosPrintDocsTexts.ForLocale(Garvora.UI.Localization.GarvoraLanguage.Current);
        if (c.Value.Trim().Length == 0) return t.CodeEmpty;
        // Length counts the raw text with placeholders included, so "{number}" counts as 8
        // characters.
        if (c.Value.Length > PosPrintDocCatalog.Current.V2.CodeValueChars) return t.CodeTooLong;
        // The checks run in order and the first failure is returned. Every {…} group is checked,
        // so "{order}-{tabel}" reports "tabel", and "{}" reports an empty name.
        if (Regex.Matches(c.Value, @"\{([^{}]*)\}").Select(m => m.Groups[1].Value).FirstOrDefault(f => !CodeFields.Contains(f)) is { } unknown)
            return t.CodeUnknownField.Replace("{field}", unknown, StringComparison.Ordinal);
        // Placeholders are stripped first, so only the literal text must be printable ASCII from
        // space to '~'. "№{order}" fails on '№'.
        if (c.Kind == "barcode" && Regex.Replace(c.Value, @"\{[^{}]*\}", "").Any(ch => ch is < ' ' or > '~'))
            return t.CodeBarcodeChars;
        return null;
    }
}
