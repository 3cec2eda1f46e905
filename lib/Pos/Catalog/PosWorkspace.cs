using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Профиль (workspace) файла настройки точки: id, имя, раскладка по форм-факторам (layout),
/// оформление базовой части (design) и режим обслуживания по умолчанию.
/// </summary>
public sealed record PosWorkspace(string Id, string Name, JsonObject? Layout, JsonObject? Design, string? ServiceModeDefault)
{
    /// Подпись профиля: имя, без имени — id.
    public string Label => string.IsNullOrWhiteSpace(Name) ? Id : Name;

    /// Профиль из записи "workspaces" файла; не объект — null.
    public static PosWorkspace? From(string id, JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        var layout = PosDesignLayout.SanitizeLayout(o["layout"]);
        return new PosWorkspace(id, PosDesignJson.Str(o["name"])?.Trim() ?? "", layout,
            layout?["base"]?["design"] as JsonObject, PosDesignJson.Str(o["serviceModeDefault"]));
    }
}

/// <summary>
/// Профиль, который касса показывает на точке, и профили, между которыми можно переключаться.
/// Показанный профиль: выбранный на кассе, иначе закреплённый за устройством в маршрутизации,
/// иначе профиль по умолчанию, иначе первый. Профиль с "switchable": false в переключатель не идёт.
/// </summary>
public sealed record PosActiveWorkspace(PosWorkspace? Workspace, IReadOnlyList<PosWorkspace> Workspaces)
{
    public static PosActiveWorkspace None { get; } = new(null, []);

    private IReadOnlySet<string> Locked { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// Файл точки, из которого выбран профиль (маршрутизация нужна для выбора под другое устройство).
    private JsonObject? File { get; init; }

    /// Выбор на кассе и устройство, по которым выбран профиль.
    public string? Choice { get; private init; }
    public string? DeviceId { get; private init; }

    /// Профили переключателя по порядку файла.
    public IReadOnlyList<PosWorkspace> Switchable => Workspaces.Where(w => !Locked.Contains(w.Id)).ToList();

    /// Переключать есть на что: в переключателе больше одного профиля.
    public bool CanSwitch => Switchable.Count > 1;

    /// <summary>
    /// Профиль файла точки для устройства. Файл без профилей читается как после миграции: основной
    /// профиль из прежней раскладки или оформления.
    /// </summary>
    public static PosActiveWorkspace Of(JsonObject? file, string? choice, string? deviceId)
    {
        if (file is null) return None;
        if (PosDesignSave.WorkspacesRaw(file) is null)
        {
            file = (JsonObject)file.DeepClone();
            PosDesignFile.Migrate(file, "");
        }
        var map = PosDesignSave.WorkspacesRaw(file)!;
        var all = map.Select(kv => PosWorkspace.From(kv.Key, kv.Value)).OfType<PosWorkspace>().ToList();
        if (all.Count == 0) return None;
        PosWorkspace? Find(string? id) => id is null ? null : all.FirstOrDefault(w => w.Id == id);
        var shown = Find(choice)
            ?? Find(PosDesignSave.DeviceProfileId(file, deviceId))
            ?? Find(PosDesignJson.Str(file["workspaceRouting"]?["defaultWorkspaceId"]))
            ?? all[0];
        var locked = map.Where(kv => kv.Value?["switchable"] is JsonValue v && v.TryGetValue(out bool on) && !on)
            .Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);
        return new PosActiveWorkspace(shown, all) { Locked = locked, File = file, Choice = choice, DeviceId = deviceId };
    }

    /// Профиль того же файла для выбора на кассе и устройства.
    public PosActiveWorkspace For(string? choice, string? deviceId) => File is null ? this : Of(File, choice, deviceId);
}
