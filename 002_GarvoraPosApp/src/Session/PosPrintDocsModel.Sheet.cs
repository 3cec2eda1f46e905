using System.Text.Json.Nodes;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

/// <summary>Сопроводительный лист документа: лента или лист, размер, ориентация, поля, логотип, реквизиты, печатающий.
/// Поля лежат в теле документа под "paper" и "sheet.*".</summary>
public sealed partial class PosPrintDocsModel
{
    /// <summary>У документа есть выбор «лента или лист».</summary>
    public bool SheetChoiceShown => Def(Ui.Kind)?.Has("sheet") == true;

    public string PaperChoice => (string?)Effective()?.Value("paper") ?? "tape";

    public void SetPaperChoice(string paper) => SetValue("paper", paper);

    /// <summary>Документ печатается листом: показаны поля листа.</summary>
    public bool SheetShown => SheetChoiceShown && PaperChoice == "sheet";

    public string SheetText(string key) => Title("sheet." + key);

    public JsonNode? SheetValue(string field) => Effective()?.Value("sheet." + field);

    /// <summary>Значение поля листа в черновике редактируемого уровня (null — как на уровне выше).</summary>
    public JsonNode? SheetDraftValue(string field) =>
        (_draft ?? (_own.TryGetValue(Ui.Level, out var own) ? own : null)) is { } body ? Value(body, "sheet." + field) : null;

    public static IReadOnlyList<string> SheetEnum(string field) => field switch
    {
        "size" => PosPrintDocCatalog.Current.Sheet.Sizes.Select(s => s.Name).ToList(),
        "orientation" => PosPrintDocCatalog.Current.Sheet.Orientations,
        _ => [],
    };

    public string SheetSource(string path) => Source(path);

    public void SetSheetField(string field, JsonNode? value) => SetOrReset("sheet." + field, value);

    public void SetSheetMargin(string edge, int? mm) => SetOrReset("sheet.margins." + edge, mm is { } n ? Math.Clamp(n, 0, 50) : null);

    /// <summary>Чем печатать лист: browser (системная печать), role (принтер листов), ask.</summary>
    public void SetSheetPrinter(string mode) => SetValue("sheet.printer", new JsonObject { ["mode"] = mode });

    /// <summary>Страница листа для образца; не лист — null. Размер без значения — первый из каталога, альбомная
    /// ориентация меняет стороны, поле без значения — поле каталога.</summary>
    public SheetPage? SheetPagePreview()
    {
        if (!SheetShown) return null;
        var sheet = PosPrintDocCatalog.Current.Sheet;
        var name = (string?)SheetValue("size");
        var size = sheet.Sizes.FirstOrDefault(s => s.Name == name);
        if (size.Name is null) size = sheet.Sizes[0];
        var (w, h) = (string?)SheetValue("orientation") == "landscape" ? (size.Height, size.Width) : (size.Width, size.Height);
        double Margin(string edge) => SheetValue("margins." + edge) is JsonValue v && v.TryGetValue<double>(out var d) ? d : sheet.Margin;
        return new SheetPage(size.Name, w, h, Margin("top"), Margin("right"), Margin("bottom"), Margin("left"),
            (bool?)SheetValue("logo") ?? false, (bool?)SheetValue("requisites") ?? false);
    }
}
