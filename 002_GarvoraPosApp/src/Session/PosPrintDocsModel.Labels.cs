/*
 * Handles label templates on the print-documents sheet. Label kinds, enums and sizes come from the
 * catalog. The label in effect is merged like a document, from each level's stored body, with the
 * current draft replacing the edited level's body. Readers query that merged view under "label."
 * paths, and most setters write into the draft through SetValue. The preview turns the enabled
 * fields into sample lines.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

/// <summary>Шаблоны этикеток на листе «Печать документов»: размер, ориентация, размер текста, счёт, вывод, копии и
/// что печатать. Хранятся по уровням, как документы, под видом этикетки ("label.price").</summary>
public sealed partial class PosPrintDocsModel
{
    /// <summary>Этикетка в списке: вид и название.</summary>
    public sealed record LabelDoc(string Kind, string Title);

    /// <summary>
    /// A null or unknown kind gives null, which is how LabelSelected tells a chosen label from a
    /// chosen document.
    /// </summary>
    private static PrintLabelDef? LabelDef(string? kind) => PosPrintDocCatalog.Current.Labels.Kinds.FirstOrDefault(l => l.Kind == kind);

    /// <summary>Этикетки каталога, подходящие под поиск.</summary>
    public IReadOnlyList<LabelDoc> LabelDocs()
    {
        // An empty search keeps every label; otherwise titles are matched case-insensitively in
        // the current culture.
        var q = Ui.Search.Trim();
        return PosPrintDocCatalog.Current.Labels.Kinds.Select(l => new LabelDoc(l.Kind, Title(l.Title)))
            .Where(l => q.Length == 0 || l.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }

    public string LabelGroupTitle() => Title("labels");

    public string LabelTitle(string kind) => LabelDef(kind) is { } l ? Title(l.Title) : kind;

    public string LabelHint(string kind) => LabelDef(kind) is { } l ? Title(l.Hint) : "";

    public bool LabelSelected => LabelDef(Ui.Kind) != null;

    public void SelectLabel(string kind)
    {
        if (LabelDef(kind) is null) return;
        // Clearing these first keeps the previous kind's edits and warnings off this one; unlike
        // Select, this does not touch the recent list.
        _draft = null;
        _conflict = null;
        Set(Ui with { Kind = kind, Dirty = false, ListStep = false, Banner = null, BannerText = null, Channel = null });
        _ = LoadAsync(kind);
    }

    /// <summary>Действующий шаблон выбранной этикетки с черновиком уровня.</summary>
    private PrintDocEffective? LabelEffectiveDoc()
    {
        if (LabelDef(Ui.Kind) is not { } def) return null;
        // The dictionary is copied, so the draft never alters the loaded bodies; AsDoc lets labels
        // reuse the document level merge.
        var own = new Dictionary<PrintDocLevel, JsonObject>(_own);
        if (_draft != null) own[Ui.Level] = _draft;
        return PrintDocEffective.Of(def.AsDoc(), own);
    }

    public string LabelWord(string key) => Texts.Docs.TryGetValue("label." + key, out var t) ? t : key;

    public string LabelOptionWord(string field, string value) => LabelWord(field + "." + value);

    public IReadOnlyList<string> LabelEnum(string field) =>
        PosPrintDocCatalog.Current.Labels.Enums.TryGetValue(field, out var values) ? values : [];

    public string LabelEffective(string field) => (string?)LabelEffectiveDoc()?.Value("label." + field) ?? "";

    public (double, double) LabelEffectiveSize()
    {
        var eff = LabelEffectiveDoc();
        return ((double?)eff?.Value("label.width") ?? 0, (double?)eff?.Value("label.height") ?? 0);
    }

    public IReadOnlyList<(string, double, double)> LabelSizes() =>
        PosPrintDocCatalog.Current.Labels.Sizes.Select(s => (s.Name, s.Width, s.Height)).ToList();

    public void SetLabelSize(string name)
    {
        // An unknown size name changes nothing; a known one writes width and height as two draft
        // edits.
        if (PosPrintDocCatalog.Current.Labels.Sizes.FirstOrDefault(s => s.Name == name) is not { Name: not null } size) return;
        SetValue("label.width", size.Width);
        SetValue("label.height", size.Height);
    }

    public void SetLabelEnum(string field, string value) => SetValue("label." + field, value);

    /// <summary>
    /// Unlike LabelEffective, the path is not prefixed, so fields shared with documents, such as
    /// "copies", can be read.
    /// </summary>
    public JsonNode? LabelCommon(string field) => LabelEffectiveDoc()?.Value(field);

    /// <summary>
    /// Copies are kept within 1 to 99: 0 becomes 1, and 150 becomes 99.
    /// </summary>
    public void SetLabelCopies(int? copies) => SetOrReset("copies", copies is { } n ? Math.Clamp(n, 1, 99) : null);

    public IReadOnlyList<string> LabelContent() => LabelDef(Ui.Kind)?.Content ?? [];

    public bool LabelFieldOn(string field) => (bool?)LabelEffectiveDoc()?.Value("label.fields." + field) ?? false;

    public void SetLabelField(string field, bool on) => SetValue("label.fields." + field, on);

    public string LabelSource(string path) => LabelEffectiveDoc()?.SourceOf(path)?.ToString() ?? "";

    /// <summary>Образец этикетки: строки включённых полей на примере позиции, код — если он включён.</summary>
    public LabelPage? LabelPagePreview()
    {
        if (!LabelSelected) return null;
        var (w, h) = LabelEffectiveSize();
        // Landscape swaps the sides, so a 58 × 40 label previews as 40 × 58.
        if ((string?)LabelEffectiveDoc()?.Value("label.orientation") == "landscape") (w, h) = (h, w);
        // The barcode never becomes a text line. Every other enabled field, in catalog order,
        // becomes a fixed sample, and a field without one shows its own word.
        var lines = LabelContent().Where(f => f != "barcode" && LabelFieldOn(f)).Select(f => f switch
        {
            "name" => Texts.SampleItem,
            "price" => "100",
            "unitPrice" => "100 / " + LabelWord("unitKg"),
            "weight" => "0.500 " + LabelWord("unitKg"),
            "date" => DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            "shelfLife" => LabelWord("shelfLife") + ": " + DateTime.Now.AddDays(3).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            "store" => WorkspaceName ?? "",
            _ => LabelWord(f),
        }).ToList();
        // The fixed sample code is shown only when the barcode field is on.
        return new LabelPage(w, h, lines, LabelFieldOn("barcode") ? "2000000000008" : null, LabelOptionWord("output", LabelEffective("output")));
    }
}
