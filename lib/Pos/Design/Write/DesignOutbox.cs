using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Design.Write;

public enum PosDesignSaveKind { Saved, KeptLocal, RetryLater, NoFile, Forbidden, Superseded, ValidateRefused, Limit }

/// Итог записи правки: вид, записанный текст файла и строка для журнала.
public sealed record PosDesignWrite(PosDesignSaveKind Kind, string? Text = null, string? Detail = null)
{
    public string LogLine => "kind=" + Kind.ToString().ToLowerInvariant() + (Detail is null ? "" : " " + Detail);
}

/// <summary>
/// Исходящие правки настройки экрана. Сохранение сначала кладёт правку на устройство, затем
/// пишет файл точки условной записью по ключу, с которым начиналась правка: если файл за это
/// время изменился, правка остаётся и ждёт решения (копия, моя, их). Без связи правка ждёт и
/// досылается <see cref="FlushAsync"/>. Отложенный черновик лежит здесь же до следующего входа.
/// </summary>
public sealed class DesignOutbox
{
    /// Сколько профилей устройств держит файл точки.
    public const int DeviceProfileLimit = 8;
    public const string DefaultWorkspaceName = "Основное";

    private readonly IPosDesignFiles _files;
    private readonly Func<string, string, string> _pathOf;
    /// Записи идут по одной: досылка по нескольким поводам сразу не пишет одну правку дважды.
    private readonly SemaphoreSlim _sending = new(1, 1);

    public DesignOutbox(PosDesignPendingStore store, IPosDesignFiles files, Func<string, string, string> pathOf)
    {
        Store = store;
        _files = files;
        _pathOf = pathOf;
    }

    public PosDesignPendingStore Store { get; }

    public event Action<PosDesignPendingChange>? Changed;

    public PosDesignPending? Get(string owner, string loc, string? deviceId) => Store.Get(owner, loc, deviceId);

    /// Откладывает черновик до следующего входа.
    public void Defer(string owner, PosDesignDraft draft)
    {
        Store.Put(owner, new PosDesignPending(draft, false));
        Raise(owner, draft, false);
    }

    public void Discard(string owner, string loc, string? deviceId)
    {
        if (Store.Remove(owner, loc, deviceId)) Changed?.Invoke(new PosDesignPendingChange(owner, loc, deviceId, false));
    }

    /// <summary>
    /// Сохраняет черновик: кладёт его на устройство и пишет файл. retire — профиль устройства,
    /// который убрать ради места; choice — решение по конфликту: "mine" (записать поверх),
    /// "copy" (записать копией профиля).
    /// </summary>
    public async Task<PosDesignWrite> SaveAsync(string owner, string key, PosDesignDraft draft, PosDesignContext? context,
        PosDesignActor? actor, string? retire, string? choice, CancellationToken ct)
    {
        var p = new PosDesignPending(draft with { Key = key }, true, false, actor);
        Store.Put(owner, p);
        Raise(owner, draft, false);
        await _sending.WaitAsync(ct);
        try { return await SendAsync(owner, p, _pathOf(owner, draft.LocationId), context, retire, choice, ct); }
        finally { _sending.Release(); }
    }

    /// Досылает сохранённые правки владельца, не ждущие решения человека.
    public async Task<IReadOnlyList<(PosDesignPending Pending, PosDesignWrite Write)>> FlushAsync(string owner,
        Func<string, string> pathOf, Func<PosDesignDraft, PosDesignContext?> contextOf, CancellationToken ct)
    {
        var done = new List<(PosDesignPending, PosDesignWrite)>();
        await _sending.WaitAsync(ct);
        try
        {
            foreach (var listed in Store.List(owner))
            {
                // перечитывается: пока ждали очереди, правку могли дослать или выбросить
                if (Store.Get(owner, listed.Draft.LocationId, listed.Draft.DeviceId) is not { Saved: true, NeedsPerson: false } p) continue;
                var w = await SendAsync(owner, p, pathOf(p.Draft.LocationId), contextOf(p.Draft), null, null, ct);
                done.Add((p, w));
                if (w.Kind == PosDesignSaveKind.KeptLocal) break;
            }
        }
        finally { _sending.Release(); }
        return done;
    }

    private async Task<PosDesignWrite> SendAsync(string owner, PosDesignPending p, string path, PosDesignContext? context,
        string? retire, string? choice, CancellationToken ct)
    {
        var d = p.Draft;
        var tag = string.Create(CultureInfo.InvariantCulture, $"loc={d.LocationId} ws={d.Workspace} target={d.Target} ops={d.Ops.Count}");
        try
        {
            var read = await _files.ReadAsync(path, ct);
            if (read is null)
            {
                // файла точки нет: правка остаётся черновиком
                Store.Put(owner, p with { Saved = false });
                return new PosDesignWrite(PosDesignSaveKind.NoFile, null, tag);
            }
            if (read.Key != d.Key && choice is null) return Hold(owner, p, PosDesignSaveKind.Superseded, tag + " key=stale");
            var file = JsonNode.Parse(read.Text) as JsonObject ?? new JsonObject();
            var (kind, refused) = Compose(file, d, context, actor: p.Actor, retire, choice);
            if (kind is not null) return Hold(owner, p, kind.Value, tag + " refused=" + refused);
            var text = file.ToJsonString();
            var put = await _files.WriteAsync(path, text, read.Key, ct);
            switch (put.Result)
            {
                case PosDesignPutResult.Stale: return Hold(owner, p, PosDesignSaveKind.Superseded, tag + " key=stale");
                case PosDesignPutResult.Forbidden: return Hold(owner, p, PosDesignSaveKind.Forbidden, tag);
            }
            Store.Remove(owner, d.LocationId, d.DeviceId);
            Raise(owner, d, true);
            return new PosDesignWrite(PosDesignSaveKind.Saved, text, tag);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TimeoutException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // без связи: правка ждёт досылки
            return new PosDesignWrite(PosDesignSaveKind.KeptLocal, null, tag + " offline");
        }
        catch (JsonException)
        {
            return Hold(owner, p, PosDesignSaveKind.ValidateRefused, tag + " refused=file");
        }
    }

    /// <summary>
    /// Вид точки с недосланной правкой устройства: правка накладывается на файл точки так же, как при
    /// записи. Нет правки, файла или правка не ложится — вид файла как есть.
    /// </summary>
    public Garvora.Pos.Controller.PosViewSettings OverlayView(string owner, string loc, string? deviceId,
        Garvora.Pos.Controller.PosViewSettings raw, string? file, Func<PosDesignDraft, PosDesignContext?> contextOf)
    {
        if (Get(owner, loc, deviceId) is not { } p || file is null) return raw;
        JsonObject? o;
        try { o = JsonNode.Parse(file) as JsonObject; }
        catch (JsonException) { return raw; }
        if (o is null || Compose(o, p.Draft, contextOf(p.Draft), p.Actor, null, null).Kind is not null) return raw;
        return Garvora.Pos.Controller.PosViewSettings.Parse(o.ToJsonString()).ForDeviceLike(raw);
    }

    private PosDesignWrite Hold(string owner, PosDesignPending p, PosDesignSaveKind kind, string tag)
    {
        Store.Put(owner, p with { NeedsPerson = true, AtLimit = kind == PosDesignSaveKind.Limit });
        Raise(owner, p.Draft, false);
        return new PosDesignWrite(kind, null, tag);
    }

    /// <summary>
    /// Накладывает черновик на свежий файл: профиль цели (устройства, общий или копия) получает
    /// часть с шагами правки. Возвращает вид отказа и его код или (null, null).
    /// </summary>
    private static (PosDesignSaveKind? Kind, string? Code) Compose(JsonObject file, PosDesignDraft d, PosDesignContext? context,
        PosDesignActor? actor, string? retire, string? choice)
    {
        PosDesignFile.Migrate(file, DefaultWorkspaceName);
        var map = PosDesignSave.WorkspacesRaw(file)!;
        if (map[d.Workspace] is not JsonObject source) return (PosDesignSaveKind.ValidateRefused, "workspace");
        var routing = file["workspaceRouting"] as JsonObject ?? (JsonObject)(file["workspaceRouting"] = new JsonObject());
        var byDevice = routing["byDevice"] as JsonObject ?? (JsonObject)(routing["byDevice"] = new JsonObject());
        if (retire is not null && map[retire] is JsonObject && retire != d.Workspace)
        {
            map.Remove(retire);
            foreach (var kv in byDevice.Where(kv => PosDesignJson.Str(kv.Value) == retire).ToList()) byDevice.Remove(kv.Key);
        }

        var targetId = d.Workspace;
        if (choice == "copy")
        {
            var n = 1;
            while (map[$"{d.Workspace}-copy-{n}"] is not null) n++;
            targetId = $"{d.Workspace}-copy-{n}";
        }
        else if (d.Target == "device" && d.DeviceId is { } dev)
            targetId = PosDesignSave.DeviceProfileId(file, dev) is { } own && map[own] is JsonObject ? own : "device-" + dev;

        if (map[targetId] is not JsonObject target)
        {
            var devices = map.Count(w => PosDesignJson.Str(w.Value?["deviceId"]) is not null);
            if (choice != "copy" && devices >= DeviceProfileLimit) return (PosDesignSaveKind.Limit, "limit");
            target = (JsonObject)source.DeepClone();
            target["id"] = targetId;
            target["rev"] = 0;
            target["name"] = choice == "copy" ? PosDesignJson.Str(source["name"]) + " (копия)" : context?.DeviceName ?? d.DeviceId;
            if (choice != "copy") target["deviceId"] = d.DeviceId;
            map[targetId] = target;
        }
        if (targetId != d.Workspace && d.DeviceId is { } device) byDevice[device] = targetId;

        var part = (JsonObject?)PosDesignFile.PartFor(target, d.FormFactor)?.DeepClone() ?? new JsonObject { ["design"] = new JsonObject() };
        foreach (var op in d.Ops)
            if (PosDesignOps.Apply(part, (JsonObject)op.DeepClone()) is { } code)
                return (PosDesignSaveKind.ValidateRefused, code);
        PosDesignFile.PutPart(target, d.FormFactor, part);
        target["updatedBy"] = actor?.Name ?? actor?.Sub;
        target["updatedAt"] = context?.Now;
        return (null, null);
    }

    private void Raise(string owner, PosDesignDraft d, bool written) =>
        Changed?.Invoke(new PosDesignPendingChange(owner, d.LocationId, d.DeviceId, written));
}
