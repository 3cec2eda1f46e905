using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.Arrange;

/// <summary>
/// Порядок категорий на диске кассы (category-order-local.json), по точкам: правки, которые ещё надо записать в
/// файл точки ("edits"), и свой порядок устройства, которое не публикует ("own").
/// </summary>
public sealed class PosCategoryOrderLocal(string path)
{
    private readonly object _gate = new();

    private JsonObject Load()
    {
        try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new() : new(); }
        catch (System.Text.Json.JsonException) { return new(); }
    }

    private void Save(JsonObject all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, all.ToJsonString());
        File.Move(tmp, path, true);
    }

    private static JsonObject Loc(JsonObject all, string loc) =>
        all[loc] as JsonObject ?? (JsonObject)(all[loc] = new JsonObject());

    /// <summary>Правки точки, ещё не записанные в её файл, по порядку.</summary>
    public IReadOnlyList<CategoryOrderChange> Edits(string loc)
    {
        lock (_gate)
            return (Load()[loc]?["edits"] as JsonArray ?? []).Select(CategoryOrderChange.FromJson).OfType<CategoryOrderChange>().ToList();
    }

    /// <summary>Свой порядок устройства в точке.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Own(string loc)
    {
        lock (_gate) return PosCategoryOrder.Read(Load()[loc]?["own"]);
    }

    /// <summary>Добавляет правку к записываемым.</summary>
    public void Add(string loc, CategoryOrderChange change)
    {
        lock (_gate)
        {
            var all = Load();
            var l = Loc(all, loc);
            if (l["edits"] is not JsonArray edits) l["edits"] = edits = [];
            edits.Add(change.ToJson());
            Save(all);
        }
    }

    /// <summary>Меняет свой порядок устройства; сброс его стирает.</summary>
    public void SetOwn(string loc, CategoryOrderChange change)
    {
        lock (_gate)
        {
            var all = Load();
            var own = change.Reset ? PosCategoryOrder.None
                : PosCategoryOrder.SetParent(PosCategoryOrder.Read(all[loc]?["own"]), change.Parent, change.Ids);
            Loc(all, loc)["own"] = PosCategoryOrder.Write(own);
            Save(all);
        }
    }

    /// <summary>Снимает первые <paramref name="count"/> правок точки — они записаны.</summary>
    internal void Drop(string loc, int count)
    {
        lock (_gate)
        {
            var all = Load();
            if (all[loc]?["edits"] is not JsonArray edits) return;
            for (var i = 0; i < count && edits.Count > 0; i++) edits.RemoveAt(0);
            Save(all);
        }
    }
}
