using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Garvora.Pos.App.Design.Edit;
using Garvora.Pos.App.Design.Shell;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Design.Write;

namespace Garvora.Pos.App.Design.Save;

/// <summary>
/// Сохранение правки из режима: выбор цели (это устройство или профиль), запись, и после неё
/// — решение по конфликту (копия, моя, их) или по пределу профилей. Правка, сохранённая раньше
/// и ещё не записанная, при входе предлагается дослать, продолжить или выбросить.
/// </summary>
public static class PosDesignSaveHost
{
    private static readonly ConditionalWeakTable<PosDesignMode, List<Control>> Open_ = new();

    /// Листы сохранения закрываются вместе со слоем режима.
    public static void Attach(PosDesignMode mode, PosDesignOverlay overlay)
    {
        var sheets = Open_.GetOrCreateValue(mode);
        overlay.Detached += () =>
        {
            foreach (var s in sheets.ToList()) mode.Shell.Close(s);
            sheets.Clear();
        };
    }

    /// Лист выбора цели сохранения.
    public static void Open(PosDesignMode mode)
    {
        if (mode.Session is not { Closed: false } s) return;
        var file = s.Start.File;
        var map = PosDesignSave.WorkspacesRaw(file);
        var device = s.Start.Context.DeviceId;
        var editingProfile = device is not null && PosDesignSave.DeviceProfileId(file, device) == s.Start.Workspace;
        var ws = map?[s.Start.Workspace] as JsonObject;
        var name = PosDesignJson.Str(ws?["name"]) ?? s.Start.Workspace;
        var routing = file["workspaceRouting"] as JsonObject;
        var routed = (routing?["byDevice"] as JsonObject)?.Where(kv => PosDesignJson.Str(kv.Value) == s.Start.Workspace && kv.Key != device)
            // Имени устройства файл не хранит: подписью служит имя его профиля устройства, если он есть.
            .Select(kv => new PosDesignOtherScreen(kv.Key, PosDesignJson.Str(map?.Select(w => w.Value as JsonObject)
                .FirstOrDefault(o => PosDesignJson.Str(o?["deviceId"]) == kv.Key)?["name"]) ?? kv.Key, "")).ToList() ?? [];
        // на основной профиль ведут и не перечисленные устройства: их число неизвестно
        var isDefault = PosDesignJson.Str(routing?["defaultWorkspaceId"]) == s.Start.Workspace;
        var choice = new PosDesignSaveChoice(editingProfile, s.Start.Workspace, name, s.Start.Workspace, name,
            !editingProfile, s.Start.Context.DeviceName ?? device ?? "", routed.Count + 1, routed, false, false, !isDefault);
        Show(mode, PosDesignSaveSheet.Choose(mode.Shell, choice, target => _ = SaveAsync(mode, target)), "design-save");
    }

    private static async Task SaveAsync(PosDesignMode mode, string target)
    {
        var account = mode.Account;
        var loc = mode.Loc;
        var w = await mode.SaveAsync(target);
        if (w is null || account is not { Length: > 0 } own || loc is null) return;
        var pending = mode.Shell.Session.DesignOutbox.Get(own, loc, mode.Shell.Session.DeviceId);
        if (pending is null) return;
        switch (w.Kind)
        {
            case PosDesignSaveKind.Superseded: Conflict(mode, own, pending, null); break;
            case PosDesignSaveKind.Limit: await LimitAsync(mode, own, pending, target); break;
        }
    }

    /// <summary>
    /// Правка, сохранённая и не записанная, при новом входе: упёрлась в предел — лист предела, как при
    /// сохранении; требует другого решения — лист конфликта; ждёт связи — дослать, продолжить или выбросить.
    /// true — вход взял лист на себя.
    /// </summary>
    public static bool TakePending(PosDesignMode mode, PosDesignPending pending, PosDesignVia via, bool approved)
    {
        if (mode.Account is not { Length: > 0 } own) return false;
        if (pending.NeedsPerson)
        {
            Action then = () => _ = mode.OpenAfterPendingAsync(via, approved, null);
            if (pending.AtLimit) _ = LimitAsync(mode, own, pending, pending.Draft.Target, then);
            else Conflict(mode, own, pending, then);
            return true;
        }
        var d = pending.Draft;
        Show(mode, PosDesignSaveSheet.Result(mode.Shell, PosAppStrings.DesignModePendingBadge, "pos-dm-pending",
            retry: () => _ = mode.FlushAsync(),
            resume: () => _ = mode.OpenAfterPendingAsync(via, approved, null),
            discard: () =>
            {
                mode.Shell.Session.DesignOutbox.Discard(own, d.LocationId, d.DeviceId);
                _ = mode.OpenAfterPendingAsync(via, approved, null);
            }), "design-pending");
        return true;
    }

    private static void Conflict(PosDesignMode mode, string owner, PosDesignPending pending, Action? then, string? retire = null)
    {
        Show(mode, PosDesignSaveSheet.Conflict(mode.Shell, PosAppStrings.DesignModePendingConflict, [],
            choice => _ = ResolveAsync(mode, owner, pending, choice, then, retire), pending.Draft.Ops.Count), "design-conflict");
    }

    /// Решение по конфликту: "mine" — записать поверх, "copy" — копией профиля, "theirs" — выбросить свою;
    /// retire — профиль, уже убранный на листе предела.
    private static async Task ResolveAsync(PosDesignMode mode, string owner, PosDesignPending pending, string choice, Action? then, string? retire)
    {
        var s = mode.Shell.Session;
        var d = pending.Draft;
        if (choice == "theirs")
        {
            s.DesignOutbox.Discard(owner, d.LocationId, d.DeviceId);
            // Их версия сразу становится видом кассы, не дожидаясь обновления данных.
            if (await s.ReadDesignFileAsync(d.LocationId, s.Life) is { } theirs) await s.ApplyWrittenDesignAsync(d.LocationId, theirs.File.ToJsonString());
            then?.Invoke();
            return;
        }
        await RetryAsync(mode, owner, pending, retire, then, choice);
    }

    /// Предел профилей устройств: убрать один из профилей других устройств или сохранить в профиль.
    private static async Task LimitAsync(PosDesignMode mode, string owner, PosDesignPending pending, string target, Action? then = null, string? choice = null)
    {
        var s = mode.Shell.Session;
        var d = pending.Draft;
        var read = await s.ReadDesignFileAsync(d.LocationId, s.Life);
        if (read is null) return;
        var rows = (PosDesignSave.WorkspacesRaw(read.Value.File) ?? [])
            .Where(kv => kv.Value is JsonObject o && PosDesignJson.Str(o["deviceId"]) is { } dev && dev != d.DeviceId)
            // Имени устройства файл не хранит (только его id): подписью служит имя профиля.
            .Select(kv => new PosDesignProfileRow(kv.Key, PosDesignJson.Str(kv.Value!["name"]) ?? kv.Key, null,
                DateTimeOffset.TryParse(PosDesignJson.Str(kv.Value!["updatedAt"]), out var at) ? at : null))
            .ToList();
        Show(mode, PosDesignSaveSheet.Limit(mode.Shell, target == "device",
            rows,
            () => _ = RetryAsync(mode, owner, pending with { Draft = d with { Target = "workspace" } }, null, then, choice),
            id => _ = RetryAsync(mode, owner, pending, id, then, choice)), "design-save-limit");
    }

    private static async Task RetryAsync(PosDesignMode mode, string owner, PosDesignPending pending, string? retire, Action? then, string? choice)
    {
        var s = mode.Shell.Session;
        var d = pending.Draft;
        var w = await s.DesignOutbox.SaveAsync(owner, d.Key ?? "", d, mode.ContextNow(), pending.Actor ?? mode.ActorNow(), retire, choice, s.Life);
        await Done(mode, owner, pending, w, then, retire, choice);
    }

    /// Запись после решения упёрлась в другое (предел после «Записать поверх», конфликт после выбора на листе
    /// предела): его лист, и сделанное решение идёт вместе с новым.
    private static async Task Done(PosDesignMode mode, string owner, PosDesignPending pending, PosDesignWrite w, Action? then, string? retire, string? choice)
    {
        if (w.Kind == PosDesignSaveKind.Limit)
        {
            await LimitAsync(mode, owner, pending, pending.Draft.Target, then, choice);
            return;
        }
        if (w.Kind == PosDesignSaveKind.Superseded)
        {
            Conflict(mode, owner, pending, then, retire);
            return;
        }
        var s = mode.Shell.Session;
        var d = pending.Draft;
        if (w.Kind == PosDesignSaveKind.Saved && w.Text is { } written)
        {
            await s.ApplyWrittenDesignAsync(d.LocationId, written, d.Target);
            s.ShowFlash(PosAppStrings.DesignModeSavedCloud);
        }
        else s.ShowFlash(w.Kind is PosDesignSaveKind.KeptLocal ? PosAppStrings.DesignModeSavedLocal : PosAppStrings.DesignModeSaveError);
        then?.Invoke();
    }

    private static void Show(PosDesignMode mode, Control sheet, string route)
    {
        if (Open_.TryGetValue(mode, out var list)) list.Add(sheet);
        mode.Shell.Open(sheet, route, SheetPlacement.Center, 480);
    }
}
