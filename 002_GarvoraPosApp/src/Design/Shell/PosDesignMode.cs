/*
 * Runs the on-register design mode for one shell window and also sends on saved screen edits when
 * no edit is open. Entry gathers what the register is busy with, then steps through the answers of
 * PosDesignShellRules.Entry: blocked, PIN or remote approval, unsaved bill, resume draft, or open.
 * Opening reads the location's design file, opens a PosDesignSession and attaches the overlay,
 * editor, view state and save host. While active, keys drive selection, undo/redo, hide and save,
 * and operator, PIN pad and incoming-order changes can close the mode. Exit and save both end in
 * Teardown, which unhooks everything and keeps the view preview only for SafeView or a saved edit
 * from this device that is still waiting to be sent.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Garvora.Auth.UI;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Core.Support;
using Garvora.Orders.Hall;
using Garvora.Orders.State;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Design.Edit;
using Garvora.Pos.App.Design.ListMode;
using Garvora.Pos.App.Design.Save;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Sample;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Design.Texts;
using Garvora.Pos.Design.Write;
using Garvora.Pos.Display;
using Garvora.Pos.Money;
using Key = Avalonia.Input.Key;

namespace Garvora.Pos.App.Design.Shell;

/// Режим настройки на кассе: состояние и управление, один экземпляр на окно (`For`).
public sealed class PosDesignMode
{
    /// <summary>
    /// Keyed weakly by shell, so each window gets its own instance and the entry goes away with the
    /// shell.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PosShell, PosDesignMode> All = new();

    /// <summary>
    /// GetValue builds the instance on first use only, so the constructor and its event
    /// subscriptions run once per shell.
    /// </summary>
    public static PosDesignMode For(PosShell shell) => All.GetValue(shell, static s => new PosDesignMode(s));

    private readonly PosShell _shell;
    /// <summary>
    /// Counts taps on the version label for TapVersion.
    /// </summary>
    private readonly PosSafeViewTapCounter _taps = new();

    /// <summary>
    /// The constructor wires the sending of waiting edits and the preview refresh for the life of
    /// the instance; no matching unsubscribe appears in this class.
    /// </summary>
    private PosDesignMode(PosShell shell)
    {
        _shell = shell;
        // сохранённая правка, ждавшая связи, досылается, как только связь вернулась
        S.Network.Online.Changed += on => { if (on) _ = FlushAsync(); };
        // A reopened order feed also triggers sending, not only a return of the network.
        S.Monitor.FeedStateChanged += st => { if (st == Core.Net.WsState.Open) _ = FlushAsync(); };
        // Outbox changes can switch the resting preview on or off through OnPendingChanged.
        S.DesignOutbox.Changed += OnPendingChanged;
        // First send attempt at creation, fire-and-forget; FlushAsync logs its own failures except
        // cancellation.
        _ = FlushAsync();
        // безопасный вид с ключа запуска показывается сразу
        if (S.SafeView) SetPreview(true);
    }

    /// <summary>
    /// All register state, services and outbox are reached through the shell's session.
    /// </summary>
    private PosSession S => _shell.Session;
    private ICoreLog Log => _shell.Window.Log;

    /// <summary>
    /// Null whenever no edit is open; Teardown clears it before anything else.
    /// </summary>
    private PosDesignSession? _session;
    private PosDesignOverlay? _overlay;
    private PosDesignSampleData? _sample;
    /// <summary>
    /// Location id of the open edit; Preview compares it with the location being drawn.
    /// </summary>
    private string? _loc;
    /// Владелец учётной записи текущего входа
    private string? _account;
    /// <summary>
    /// Design key used by SaveAsync; without it SaveAsync returns null.
    /// </summary>
    private string? _key;
    private string? _workspaceName;
    private PosDesignVia _via;
    /// <summary>
    /// Set by PIN or remote approval in ContinueAsync; reset on an unapproved open so Actor falls
    /// back to the signed-in user.
    /// </summary>
    private PosDesignApproval _approval = PosDesignApproval.None;
    private PosDesignActor? _approver;
    /// <summary>
    /// Operator sub at entry; OnOperator closes the mode once the current operator differs from it.
    /// </summary>
    private string? _operatorAtEntry;
    /// <summary>
    /// True across StartAsync's awaits so that repeated entry calls return early instead of opening
    /// a second session.
    /// </summary>
    private bool _starting;

    /// Имя основного профиля для файла без профилей
    internal const string DefaultWorkspaceName = "Основное";

    /// <summary>
    /// A closed session that is still referenced does not count as active.
    /// </summary>
    public bool Active => _session is { Closed: false };
    public PosDesignSession? Session => _session;
    internal PosDesignOverlay? Overlay => _overlay;

    /// <summary>
    /// Raised after selection, each edit step, entry and teardown so the overlay and shell can
    /// redraw.
    /// </summary>
    public event Action? Changed;

    // подмена источника файла, владельца и ключа файла
    internal Func<string, Task<(JsonObject File, string Key, bool Fresh)?>>? FileSource { get; set; }
    /// <summary>
    /// When set, every account read in this class uses it instead of the signed-in owner.
    /// </summary>
    internal string? AccountOverride { get; set; }
    internal string? FileKeyOverride { get; set; }

    /// Владелец текущего входа; подмена берётся первой
    internal async Task<string?> AccountAsync() => AccountOverride ?? (_account ??= await S.Auth.Sessions.CurrentOwnerIdAsync(S.Life));

    /// <summary>
    /// Synchronous form that never queries: null until AccountAsync or FlushAsync has filled the
    /// cache.
    /// </summary>
    internal string? Account => AccountOverride ?? _account;
    internal string? FileKey => _key;
    internal string? Loc => _loc;

    internal PosDesignContext ContextNow() => Context();

    internal PosDesignActor ActorNow() => Actor();

    /// Вход после отложенной правки: режим открывается, если он ещё не открыт
    internal Task OpenAfterPendingAsync(PosDesignVia via, bool approved, PosDesignDraft? resume)
        => !Active && !_starting ? StartAsync(via, Facts(), approved, resume) : Task.CompletedTask;

    // ---- вход ----

    /// Чем сейчас занята касса: расчёт, денежный ящик, терминал или смена, права, замок, открытый чек.
    private PosDesignEntryFacts Facts()
    {
        // Snapshot of the current taking state; the ticket rule uses its line count and whether an
        // order is targeted.
        var t = S.Controller.Taking.Value;
        var op = _shell.Models.Operator;
        return new PosDesignEntryFacts(
            Paying: _shell.Checkout?.IsPaying ?? false,
            Drawer: op.Pad.Value.Request is not null,
            Terminal: _shell.Models.Card.Flow.Busy || _shell.Models.Shift.State.Value.Busy,
            CanDesign: CanDesign(),
            Locked: _shell.Window.Workstation.State.Locked,
            Ticket: PosDesignShellRules.Ticket(t.Lines.Count, t.TargetOrder is not null),
            HasDraft: false);
    }

    /// <summary>
    /// An operator without a role falls back to the hall admin right; otherwise the role itself
    /// decides.
    /// </summary>
    internal bool CanDesign()
    {
        var role = S.Operator.Value.Operator?.Role;
        return string.IsNullOrEmpty(role) ? S.CanHallAdmin : PosDesignShellRules.CanDesignRole(role);
    }

    /// Почему вход закрыт прямо сейчас
    public string? BlockedReason() => PosDesignShellRules.Entry(Facts(), false, false, false, false) switch
    {
        PosDesignEntryStep.BlockedPayment => PosAppStrings.DesignModeEntryBlockedPayment,
        PosDesignEntryStep.BlockedDevice => PosAppStrings.DesignModeEntryBlockedDevice,
        _ => null,
    };

    /// Точка входа извне: лист входа с текущим шагом
    public void OpenEntry(PosDesignVia via)
    {
        // Ignored while an edit is open or starting.
        if (Active || _starting) return;
        var f = Facts();
        // The sheet gets the step computed with no approval, ticket or resume answer yet given.
        _shell.Open(new PosDesignEntrySheet(this, via, f, PosDesignShellRules.Entry(f, false, false, false, false)),
            "design-entry", SheetPlacement.Center, 480);
    }

    /// Сайт дизайнера в системном браузере
    internal async void OpenSite()
    {
        // Fire-and-forget: the launch call returns the URL and whether automatic sign-in failed.
        var (url, signInFailed) = await S.DesignerLaunchAsync("linux");
        // If the browser cannot be opened, the flash shows the plain designer URL so the user can
        // open it by hand.
        if (new SystemBrowser(Log).Open(url))
        {
            // Marked as opened only when the browser call reported success.
            S.MarkDesignerOpened();
            if (signInFailed) S.ShowFlash(PosAppStrings.WinDesignAutoSignInFailed);
        }
        else S.ShowFlash(PosAppStrings.WinDesignBrowserFailed(S.DesignerUrl("linux")));
    }

    /// <summary>
    /// Entry state machine: each answered sheet calls this method again with one more flag set, and
    /// Entry is asked afresh each time until it answers Open or a block.
    /// </summary>
    internal async Task ContinueAsync(PosDesignVia via, bool approved = false, bool ticketHandled = false,
        bool resumeChosen = false, PosDesignDraft? resume = null)
    {
        // Repeated taps while a start is running are dropped here.
        if (Active || _starting) return;
        var loc = S.Controller.Taking.Value.Location?.Id;
        var account = await AccountAsync();
        // An outbox entry is looked up only with a non-empty owner and a known location.
        PosDesignPending? pending = null;
        if (account is { Length: > 0 } own && loc is not null)
            pending = S.DesignOutbox.Get(own, loc, S.DeviceId);
        // Only an unsaved outbox entry is offered as a draft; a saved one is handed to the save
        // host at Open.
        var draft = pending is { Saved: false } ? pending.Draft : null;
        // A draft with no ops does not count, so no resume sheet appears for an empty draft.
        var facts = Facts() with { HasDraft = draft?.Ops is { Count: > 0 } };

        switch (PosDesignShellRules.Entry(facts, approved, ticketHandled, resumeChosen, true))
        {
            case PosDesignEntryStep.BlockedPayment:
                S.ShowFlash(PosAppStrings.DesignModeEntryBlockedPayment);
                return;
            case PosDesignEntryStep.BlockedDevice:
                S.ShowFlash(PosAppStrings.DesignModeEntryBlockedDevice);
                return;
            case PosDesignEntryStep.SheetLocked:
            {
                // The operator model asks for a PIN or remote approval; null means it was
                // cancelled.
                var approval = await _shell.Models.Operator.RequestApprovalAsync(ApprovalKind.DesignMode, "design-mode:enter");
                Log.Info("pos.design", "design.approval " + (approval is null ? "no" : "yes role=" + PosDesignShellRules.RoleCode(approval.ByRole)));
                if (approval is null) return;
                // An approval from a role that may not design is refused and logged with its role
                // code.
                if (!PosDesignShellRules.CanDesignRole(approval.ByRole))
                {
                    Log.Info("pos.design", $"design.approval role={PosDesignShellRules.RoleCode(approval.ByRole)} refused");
                    S.ShowFlash(PosAppStrings.DesignModeEntryManagerOnly);
                    return;
                }
                // The approver, not the signed-in operator, becomes the actor recorded on save.
                _approver = new PosDesignActor(approval.BySub, approval.ByName, PosDesignShellRules.RoleCode(approval.ByRole));
                // An approval without a ticket came from the PIN pad; one with a ticket came from
                // a remote approval.
                _approval = approval.Ticket is null ? PosDesignApproval.Pin : PosDesignApproval.Remote;
                // The pad is closed here, before the next sheet opens: its own close comes later and would take every
                // sheet opened over it (the resume sheet) along.
                _shell.CloseAll<PinPadView>();
                // Re-run with approved set, keeping the other answers already given.
                await ContinueAsync(via, true, ticketHandled, resumeChosen, resume);
                return;
            }
            case PosDesignEntryStep.Unsaved:
                // The sheet's action asks the sale screen to save the bill and, once that is done,
                // re-runs with ticketHandled set; with no sale screen the action does nothing.
                _shell.Open(PosDesignEntrySheet.Unsaved(this,
                    () => _shell.TakingView?.SaveBillForDesign(() => _ = ContinueAsync(via, approved, true, resumeChosen, resume))),
                    "design-entry-unsaved", SheetPlacement.Center, 480);
                return;
            case PosDesignEntryStep.Resume:
                // Continue passes the draft as the resume source, start over discards it and
                // passes null; both set resumeChosen.
                _shell.Open(PosDesignEntrySheet.Resume(this, draft!, WorkspaceName(draft!.Workspace),
                    () => _ = ContinueAsync(via, approved, ticketHandled, true, draft),
                    () =>
                    {
                        // с нуля: несохранённый черновик выкинуть
                        if (account is { Length: > 0 } own2 && loc is not null)
                            S.DesignOutbox.Discard(own2, loc, S.DeviceId);
                        _ = ContinueAsync(via, approved, ticketHandled, true, null);
                    }), "design-resume", SheetPlacement.Center, 480);
                return;
            case PosDesignEntryStep.Open:
                // Clearing here keeps an approval from an earlier entry from carrying over to an
                // unapproved one.
                if (!approved) { _approval = PosDesignApproval.None; _approver = null; }
                // сохранённая, но не досланная правка: её берёт лист сохранения
                if (pending is { Saved: true }
                    && PosDesignSaveHost.TakePending(this, pending, via, approved))
                    return;
                await StartAsync(via, facts, approved, resume);
                return;
        }
    }

    /// Имя профиля для листа продолжения черновика
    private string WorkspaceName(string id) =>
        S.Controller.Taking.Value.View.Workspaces?.Workspaces.FirstOrDefault(w => w.Id == id)?.Name is { Length: > 0 } n
            && !string.IsNullOrWhiteSpace(n) ? n : id == "default" ? DefaultWorkspaceName : id;

    /// <summary>
    /// Opens the edit: reads the file, picks the workspace and layout part, opens the session, then
    /// swaps in sample data and attaches the overlay and its helpers.
    /// </summary>
    private async Task StartAsync(PosDesignVia via, PosDesignEntryFacts facts, bool approved, PosDesignDraft? resume)
    {
        var location = S.Controller.Taking.Value.Location;
        // Without a location nothing happens and _starting is never set.
        if (location is null) return;
        // Set before the first await so that OpenEntry, ContinueAsync and OpenAfterPendingAsync
        // return early while this runs.
        _starting = true;
        // Every open sheet is closed before the design layer appears.
        _shell.CloseAll<Control>();
        try
        {
            var account = await AccountAsync();
            // The override source, when set, replaces the file read; either returns null when
            // there is no file.
            var location2 = FileSource is { } src
                ? await src(location.Id)
                : await S.ReadDesignFileAsync(location.Id, S.Life);
            // The early return still passes through finally, so _starting is cleared.
            if (location2 is null || account is not { Length: > 0 })
            {
                S.ShowFlash(PosAppStrings.DesignModeSaveNoFile); return;
            }
            // The freshness flag is not used here.
            var (file, key, _) = location2.Value;
            // снимок файла точки на время входа: запасной источник для предпросмотра
            _sessionFile = (location.Id, file.ToJsonString());

            // файл без профилей получает основной профиль
            if (PosDesignSave.WorkspacesRaw(file) is null) MigrateForPreview(file);

            // See ActiveWorkspace for the fallback order; the id currently shown on the register
            // is tried first.
            var ws = ActiveWorkspace(file, S.Controller.Taking.Value.View.Workspace.Workspace?.Id, S.DeviceId);
            // Null only for a file with no workspaces; entry then ends silently.
            if (ws is null) return;
            var fid = PosFormFactors.Id(S.FormFactor);
            // The layout part matches the register's form factor inside the chosen workspace.
            var part = PosDesignSession.PartFor(PosDesignSave.WorkspacesRaw(file)?[ws] as JsonObject, fid);
            // A resumed draft keeps its original start time as the context time.
            var context = Context(resume?.StartedAt);
            var start = new PosDesignStart(file, ws, part, context, location.Id, key,
                new PosScreenDesignOptions { FormFactor = fid, FunctionPad = true, PadCols = pad => _shell.TakingView?.PadColsFit(pad) });
            // Core state comes from the entry facts and approval; the resume draft, if any, is
            // passed to the session.
            var session = PosDesignSession.Open(start, PosDesignShellRules.CoreState(facts, approved), resume);
            _session = session;
            _loc = location.Id;
            // With a file source override the key comes from FileKeyOverride, which may be null;
            // then SaveAsync will return null.
            _key = FileSource is not null ? FileKeyOverride : await S.DesignKeyAsync(location.Id, S.Life);
            _via = via;
            // Workspace display name for Title; null when the workspace has no string name.
            _workspaceName = PosDesignJson.Str((PosDesignSave.WorkspacesRaw(file)?[ws] as JsonObject)?["name"]);
            _operatorAtEntry = S.Operator.Value.Operator?.Sub;
            // Gate refusals are only logged; Teardown removes this handler.
            session.Gate.Refused += OnRefused;

            // The live menu is passed as null when the sale screen has no categories.
            _sample = PosDesignSample.Build(location.BusinessType, MenuOf(S.Controller.Taking.Value), location.Currency);

            // While set, the sale screen draws SampleView's sample ticket instead of the live one.
            _shell.TakingView?.SetDesignView(live => SampleView(live));
            SetPreview(true);
            try
            {
                // The customer display is held on an empty screen with the location name; a
                // failure is logged and entry continues.
                _shell.Checkout?.HoldCustomerScreen(CustomerScreenInput.Of([], false, false, null, null, location.DisplayName, S.Locale, null, null));
            }
            catch (Exception ex)
            {
                Log.Warn("pos.design", "заставка экрана покупателя", ex);
            }

            // Seeded with incoming orders already present, so the banner shows only for orders
            // that arrive during the edit.
            _known = IncomingIds(S.Monitor.Orders).ToHashSet(StringComparer.Ordinal);
            // These three subscriptions are removed in Teardown.
            S.Monitor.OrdersChanged += OnOrders;
            _shell.Models.Operator.Pad.Changed += OnPad;
            S.Operator.Changed += OnOperator;

            // The overlay is shown before the editor, view state and save host attach to it.
            _overlay = new PosDesignOverlay(_shell, this);
            _shell.ShowDesignLayer(_overlay);
            var edit = PosDesignEditor.Attach(this, _overlay);
            PosDesignViewState.Attach(this, _overlay, edit);
            PosDesignSaveHost.Attach(this, _overlay);

            // The log line records entry route, role, approval kind, layout part and whether a
            // draft was resumed.
            Log.Info("pos.design", PosDesignShellRules.EnterLog(via, S.Me.Value?.Role, _approval, part, resume is not null));
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            // Any failure after the session was stored is undone by Teardown, which also copes
            // with a null session.
            Log.Warn("pos.design", "вход в режим настройки", ex);
            Teardown();
            S.ShowFlash(PosAppStrings.DesignModeSaveError);
        }
        finally
        {
            // Cleared on every path, including the early returns.
            _starting = false;
        }
    }

    /// <summary>
    /// Context time is the given draft start, else now in UTC as ISO text; a blank register name
    /// falls back to the machine name.
    /// </summary>
    private PosDesignContext Context(string? now = null) => new()
    {
        Platform = "linux",
        DeviceId = S.DeviceId,
        DeviceName = string.IsNullOrWhiteSpace(S.Prefs.RegisterName) ? Environment.MachineName : S.Prefs.RegisterName,
        FormFactor = PosFormFactors.Id(S.FormFactor),
        Now = now ?? PosDesignJson.IsoTime(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
    };

    /// Файл без профилей: из старой раскладки делается основной профиль и маршрут по умолчанию
    internal static void MigrateForPreview(JsonObject file)
    {
        // A layout that passes SanitizeLayout is cloned, because a node that already has a parent
        // cannot be added to another object; otherwise a version-1 layout is built from the
        // appearance block.
        var layout = PosDesignLayout.SanitizeLayout(file["screenLayout"]) is not null
            ? file["screenLayout"]!.DeepClone()
            : new JsonObject { ["v"] = 1, ["base"] = PosDesignLayout.DerivePart(file["appearance"] as JsonObject, true) };
        // Mutates the given file in place: a single workspace "default" at revision 0 holding that
        // layout.
        file["workspaces"] = new JsonObject { ["default"] = new JsonObject
        {
            ["id"] = "default",
            ["name"] = DefaultWorkspaceName,
            ["rev"] = 0,
            ["layout"] = layout,
        } };
        // Routing is set so that the new workspace is also the default one.
        file["workspaceRouting"] = new JsonObject { ["defaultWorkspaceId"] = "default" };
    }

    /// Профиль для правки: показанный на кассе, если он есть в файле, иначе профиль этого устройства, иначе основной, иначе первый
    internal static string? ActiveWorkspace(JsonObject file, string? shown, string? deviceId)
    {
        // Example: shown "bar" missing, routing byDevice maps this device to "kitchen" present in
        // the map, so "kitchen" wins over the default.
        var map = PosDesignSave.WorkspacesRaw(file);
        // Null or empty workspace map gives null, which StartAsync treats as nothing to edit.
        if (map is not { Count: > 0 }) return null;
        if (shown is not null && map[shown] is JsonObject) return shown;
        var routing = file["workspaceRouting"] as JsonObject;
        if (deviceId is not null && PosDesignJson.Str(routing?["byDevice"]?[deviceId]) is { } own && map[own] is JsonObject) return own;
        if (PosDesignJson.Str(routing?["defaultWorkspaceId"]) is { } def && map[def] is JsonObject) return def;
        // Last fallback is the first workspace in the map's order, even when routing names none
        // that exist.
        return map.First().Key;
    }

    /// <summary>
    /// Null when the live screen has no categories.
    /// </summary>
    private static CdnMenu? MenuOf(TakingUi t) => t.Categories.Count == 0 ? null
        : new CdnMenu { Categories = t.Categories.ToList() };

    /// <summary>
    /// Transform installed into the sale screen; after Teardown clears _sample it passes the live
    /// state through unchanged.
    /// </summary>
    private TakingUi SampleView(TakingUi live)
    {
        var sample = _sample;
        if (sample is null) return live;
        // Line ids are "sample_line1", "sample_line2" and so on; a blank name becomes the sample
        // label plus the same 1-based number.
        var lines = sample.Ticket.Select((l, i) => new TicketLine
        {
            LineId = "sample_line" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ItemId = l.ItemId,
            Name = l.Name.Length > 0 ? l.Name : PosAppStrings.DesignModeSample + " " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Quantity = l.Quantity,
            ItemPrice = l.Price,
        }).ToList();
        // Keeps everything else of the live state but clears every order-specific field, so the
        // preview shows only the sample ticket with no target order, notes, guests, errors or
        // pending submit.
        return live with
        {
            Lines = lines,
            SentLines = [],
            TargetOrder = null,
            Editing = null,
            EditingPreset = null,
            OrderNotes = null,
            SentNotes = null,
            GuestAllergy = null,
            SentGuestAllergy = null,
            TabName = null,
            SentTabName = null,
            Guests = null,
            SentGuests = null,
            Submitting = false,
            DraftMode = false,
            UnsentCount = 0,
            Error = null,
        };
    }

    // ---- действия конструктора ----

    /// Выбор элемента; с клавиатуры — с признаком фокуса клавиатуры
    public void Select(string? id, bool fromKeyboard = false)
    {
        // Selection is ignored without an open session.
        var s = _session;
        if (s is null || s.Closed) return;
        // When the session reports no change, neither KeyboardFocus nor Changed is touched.
        if (!s.Select(id)) return;
        KeyboardFocus = fromKeyboard;
        Changed?.Invoke();
    }

    /// <summary>
    /// True only for the last selection made from the keyboard; pointer selection clears it.
    /// </summary>
    public bool KeyboardFocus { get; private set; }

    // перехват клавиши открытым листом до общего разбора
    internal Func<string, Key, bool>? KeyHook { get; set; }

    /// <summary>
    /// Returns the session's error, or null both on success and when no edit is open.
    /// </summary>
    public PosDesignOpError? Apply(JsonObject op, string? toast = null)
    {
        var s = _session;
        if (s is null || s.Closed) return null;
        var err = s.Apply(op);
        // The log carries the op name, or "?" when the op has none, and the error code if any.
        Log.Info("pos.design", PosDesignShellRules.OpLog(PosDesignJson.Str(op["op"]) ?? "?", err?.Code));
        if (err is not null)
        {
            // Refusals toast the named reason for the code, or the generic save error when the
            // code has no name.
            _overlay?.Toast(Names.Refuse(err.Code) ?? PosAppStrings.DesignModeSaveError, false);
        }
        else if (toast is not null)
        {
            _overlay?.Toast(toast, true);
        }
        // A refused op redraws the screen but skips the preview refresh that AfterStep does.
        if (err is not null) { _shell.TakingView?.RefreshDesign(); Changed?.Invoke(); return err; }
        AfterStep();
        return null;
    }

    /// <summary>
    /// Undo and redo refresh only when the session actually moved a step.
    /// </summary>
    public void Undo() { var s = _session; if (s is { Closed: false } && s.Undo()) AfterStep(); }
    public void Redo() { var s = _session; if (s is { Closed: false } && s.Redo()) AfterStep(); }

    /// Откат в библиотеке: предпросмотр и экран обновляются так же, как после правки
    internal void AfterRevert() => AfterStep();

    /// После шага, меняющего правку: предпросмотр, экран продажи, подписчики
    private void AfterStep()
    {
        // Re-installing the preview makes the session's new settings take effect on screen.
        SetPreview(true);
        _shell.TakingView?.RefreshDesign();
        Changed?.Invoke();
    }

    public void HideSelected()
    {
        // Works on the current selection only; no selection means nothing happens.
        var want = _session?.Selected;
        if (want is null) return;
        // The toast uses the overlay's display name, falling back to the raw path.
        var name = _overlay?.NameOf(want) ?? want;
        // Apply already ran AfterStep on success; this method stops on refusal.
        if (Apply(PosDesignOp.Hide(want), PosAppStrings.DesignModeToastHidden(name)) is not null) return;
        // After hiding, selection is cleared and the screen refreshed a second time so the overlay
        // drops the hidden element.
        _session?.Select(null);
        AfterStep();
    }

    /// Действие, которое разбирает владелец режима — оболочка и окна.
    public event Action<string>? ActionRequested;

    /// <summary>
    /// Returns true when the key was consumed.
    /// </summary>
    public bool TryKey(KeyEventArgs e)
    {
        var key = e.Key;
        var mods = e.KeyModifiers;
        var name = KeyName(key);
        // Only keys with a name from KeyName form a chord; other keys give a null chord.
        var chord = name is null ? null : PosDesignShellRules.Chord(
            mods.HasFlag(KeyModifiers.Control), mods.HasFlag(KeyModifiers.Alt), mods.HasFlag(KeyModifiers.Shift), name);
        if (!Active)
        {
            // Outside the mode only the designOpen chord does anything, and only with no sheet
            // open.
            if (chord is null || !PosDesignShellRules.DesignKeys["designOpen"].Contains(chord) || _shell.HasSheets) return false;
            // A blocked entry still consumes the key, showing the reason instead.
            if (BlockedReason() is { } block) { S.ShowFlash(block); return true; }
            OpenEntry(PosDesignVia.Keys);
            return true;
        }
        // Alt+F4 остаётся окну
        if (key == Key.F4 && mods.HasFlag(KeyModifiers.Alt)) return false;
        // An open sheet's hook sees the key before any mode binding.
        if (KeyHook?.Invoke(chord, key) == true) return true;
        var action = chord is null ? null : PosDesignShellRules.KeyAction(chord);
        switch (action)
        {
            case "back": Esc(); break;
            case "selectNext": Step(1); break;
            case "selectPrev": Step(-1); break;
            case "selectNear":
                // Arrow keys give their direction; any other key bound to selectNear counts as
                // Down.
                Select(_overlay?.Registry.Near(_session?.Selected, key switch { Key.Left => PosDesignDirection.Left, Key.Right => PosDesignDirection.Right, Key.Up => PosDesignDirection.Up, _ => PosDesignDirection.Down }), true);
                break;
            case "hide": HideSelected(); break;
            case "undo": Undo(); break;
            case "redo": Redo(); break;
            case "save": OpenSave(); break;
            case "keys": OpenHelp(); break;
            // Consumed without any action here.
            case "viewScreen": break;
            // Actions not handled here are passed to the shell and windows.
            default: if (action is not null) ActionRequested?.Invoke(action); break;
        }
        // While active every key but Alt+F4 and unbound ones alike is consumed, so none reach the
        // sale screen.
        return true;
    }

    /// <summary>
    /// Moves through the session's selectable paths in the overlay registry's order, as a keyboard
    /// selection.
    /// </summary>
    private void Step(int step) => Select(_overlay?.Registry.Next(_session?.Selected, step,
        _session?.Selectable().Select(s => s.Path).ToList()), true);

    /// <summary>
    /// Example: Key.D7 gives "7", Key.F5 gives "F5", Key.Q gives "Q"; keys outside the list give
    /// null and so no chord.
    /// </summary>
    internal static string? KeyName(Key key) => key switch
    {
        >= Key.A and <= Key.Z => key.ToString(),
        >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
        >= Key.F1 and <= Key.F24 => key.ToString(),
        Key.Left => "ArrowLeft",
        Key.Right => "ArrowRight",
        Key.Up => "ArrowUp",
        Key.Down => "ArrowDown",
        Key.Escape => "Escape",
        Key.Return => "Enter",
        Key.Tab => "Tab",
        Key.Delete => "Delete",
        Key.Insert => "Insert",
        Key.Space => "Space",
        Key.Apps => "ContextMenu",
        _ => null,
    };

    /// Esc: снять выбор, выйти или, если есть несохранённые правки, переспросить.
    public void Esc()
    {
        // No open edit, nothing to do.
        var s = _session;
        if (s is null || s.Closed) return;
        // The rule chooses between clearing the selection, leaving at once or asking, from open
        // sheets, selection and unsaved edits.
        switch (PosDesignShellRules.Esc(_shell.HasSheets, false, s.Selected is not null, s.Dirty))
        {
            case PosDesignEscStep.ClearSelection: Select(null); break;
            case PosDesignEscStep.ExitNow: Exit(PosDesignExitKind.Discard); break;
            case PosDesignEscStep.AskExit: AskExit(); break;
        }
    }

    public void Cancel()
    {
        var s = _session;
        if (s is null || s.Closed) return;
        // With no changes the edit closes without asking.
        if (!s.Dirty) { Exit(PosDesignExitKind.Discard); return; }
        // The discard sheet shows how many ops would be lost.
        _shell.Open(PosDesignEntrySheet.Discard(this, s.Ops.Count, () => Exit(PosDesignExitKind.Discard)),
            "design-discard", SheetPlacement.Center, 440);
    }

    /// <summary>
    /// Offers saving, keeping the edit for later, or throwing it away.
    /// </summary>
    public void AskExit() => _shell.Open(
        PosDesignEntrySheet.ExitAsk(this, OpenSave, () => Exit(PosDesignExitKind.Later), () => Exit(PosDesignExitKind.Discard)),
        "design-exit", SheetPlacement.Center, 440);

    /// <summary>
    /// Closes the edit, storing or dropping its draft by kind; auto marks exits caused by lock,
    /// operator change or an incoming order.
    /// </summary>
    public void Exit(PosDesignExitKind kind, bool auto = false)
    {
        var s = _session;
        if (s is null || s.Closed) return;
        var ops = s.Ops.Count;
        var owner = AccountOverride ?? _account;
        // Keeping for later needs an owner; an edit with no ops defers nothing.
        if (kind == PosDesignExitKind.Later && owner is { Length: > 0 } own)
        {
            if (ops > 0) S.DesignOutbox.Defer(own, s.ToDraft());
        }
        else if (kind == PosDesignExitKind.Discard && owner is { Length: > 0 } own2 && _loc is { } loc2)
        {
            // сохранённую, но ещё не досланную правку сброс не трогает; несохранённый черновик сбрасывается вместе с режимом
            var pen = S.DesignOutbox.Get(own2, loc2, S.DeviceId);
            // Discards when there is no outbox entry or the entry is unsaved; a saved entry stays
            // to be sent.
            if (pen is null or not { Saved: true }) S.DesignOutbox.Discard(own2, loc2, S.DeviceId);
        }
        // The session exits before Teardown, which disposes a session only if it is not Closed.
        s.Exit(kind, "device");
        Teardown();
        // Outcome is AutoSavedLater or SavedLater for Later, depending on auto, and Discarded for
        // every other kind.
        Log.Info("pos.design", PosDesignShellRules.ExitLog(
            kind == PosDesignExitKind.Later ? auto ? PosDesignExitOutcome.AutoSavedLater : PosDesignExitOutcome.SavedLater
            : PosDesignExitOutcome.Discarded, ops, null));
    }

    /// Сохранение правки: режим закрывается до ответа, итог идёт в журнал и на вспышку
    public async Task<PosDesignWrite?> SaveAsync(string target = "device", bool quiet = false)
    {
        // Returns null without an open edit that has changes, an owner, a key and a location.
        var account = AccountOverride ?? _account;
        if (_session is not { Closed: false, Dirty: true } s || account is not { Length: > 0 } || _key is not { } key || _loc is not { } loc) return null;
        // The draft, start data and op count are taken before the session exits.
        var draft = s.ToDraft(target);
        var start = s.Start;
        var ops = s.Ops.Count;
        // Closing before the write returns the register to sale while the save runs.
        s.Exit(PosDesignExitKind.Saved, target);
        Teardown();
        PosDesignWrite w;
        try
        {
            // The actor is the approver when there was an approval, else the signed-in user.
            w = await S.DesignOutbox.SaveAsync(account, key, draft, start.Context, Actor(), null, null, S.Life);
        }
        catch (Exception ex)
        {
            Log.Warn("pos.design", "запись настройки экрана", ex);
            // A thrown error becomes RetryLater, which maps to Failed and the generic error text
            // below.
            w = new PosDesignWrite(PosDesignSaveKind.RetryLater);
        }
        // Validation refusals and locally kept edits both report as saved on the device only.
        var (outcome, text) = w.Kind switch
        {
            PosDesignSaveKind.Saved => (PosDesignExitOutcome.Saved, PosAppStrings.DesignModeSavedCloud),
            PosDesignSaveKind.ValidateRefused or PosDesignSaveKind.KeptLocal => (PosDesignExitOutcome.SavedLocal, PosAppStrings.DesignModeSavedLocal),
            PosDesignSaveKind.NoFile => (PosDesignExitOutcome.NoFile, PosAppStrings.DesignModeSaveNoFile),
            PosDesignSaveKind.Forbidden => (PosDesignExitOutcome.Denied, PosAppStrings.DesignModeSaveDenied),
            PosDesignSaveKind.Superseded => (PosDesignExitOutcome.Failed, PosAppStrings.DesignModePendingConflict),
            _ => (PosDesignExitOutcome.Failed, PosAppStrings.DesignModeSaveError),
        };
        Log.Info("pos.design", PosDesignShellRules.ExitLog(outcome, ops, target) + " " + w.LogLine);
        // записанный сервером файл применяется на кассе сразу
        if (w.Kind == PosDesignSaveKind.Saved && w.Text is { } written) await S.ApplyWrittenDesignAsync(loc, written, target);
        // quiet suppresses only the flash; logging and applying the written file still happen.
        if (!quiet) S.ShowFlash(text);
        return w;
    }

    public void OpenSave()
    {
        // Opens the save sheet only when there are unsaved changes.
        if (_session is { Closed: false, Dirty: true }) PosDesignSaveHost.Open(this);
    }

    // утвердивший (по PIN или издалека), иначе вошедший
    private PosDesignActor Actor() => _approval != PosDesignApproval.None && _approver is not null
        ? _approver
        : new PosDesignActor(S.Me.Value?.Sub, S.Me.Value?.Name, PosDesignShellRules.RoleCode(S.Me.Value?.Role));

    /// <summary>
    /// Undoes everything StartAsync set up; also used when entry fails halfway.
    /// </summary>
    private void Teardown()
    {
        var s = _session;
        // Cleared first, so Active is already false for the preview and handlers below.
        _session = null;
        if (s is not null)
        {
            s.Gate.Refused -= OnRefused;
            // A session that already exited is not disposed again.
            if (!s.Closed) s.Dispose();
        }
        // Removing a handler that was never added has no effect, so this is fine after a partial
        // start.
        S.Monitor.OrdersChanged -= OnOrders;
        _shell.Models.Operator.Pad.Changed -= OnPad;
        S.Operator.Changed -= OnOperator;
        if (_overlay is not null) _shell.ShowDesignLayer(null);
        _overlay = null;
        // A sheet's key hook must not outlive the edit.
        KeyHook = null;
        _sample = null;
        // The preview stays on for a saved edit from this device still waiting to be sent, or for
        // SafeView.
        SetPreview(HasSavedPending());
        _shell.TakingView?.SetDesignView(null);
        // A failure to release the customer display is logged and does not stop teardown.
        try { _shell.Checkout?.ReleaseCustomerScreen(); } catch (Exception ex) { Log.Warn("pos.design", "экран покупателя после режима", ex); }
        Changed?.Invoke();
    }

    /// <summary>
    /// Refusals are logged by the point that refused.
    /// </summary>
    private void OnRefused(PosWriteRefusal r) => Log.Info("pos.design", PosDesignShellRules.GateLog(r.Point.ToString()));

    /// <summary>
    /// Pad changes are handled on the UI thread; a locked register closes the edit and keeps its
    /// draft for later.
    /// </summary>
    private void OnPad(PinPadUiState st) => Dispatcher.UIThread.Post(() =>
    {
        if (Active && _shell.Models.Operator.IsLocked) Exit(PosDesignExitKind.Later, auto: true);
    });

    /// Сменился оператор — режим закрывается, правка откладывается
    private void OnOperator(OperatorUiState st) => Dispatcher.UIThread.Post(() =>
    {
        // Any operator other than the one at entry, including none, closes the edit and keeps its
        // draft for later.
        if (Active && !string.Equals(st.Operator?.Sub, _operatorAtEntry, StringComparison.Ordinal))
            Exit(PosDesignExitKind.Later, auto: true);
    });

    /// <summary>
    /// Ids of incoming orders already seen, so each one raises the banner once.
    /// </summary>
    private HashSet<string> _known = new(StringComparer.Ordinal);

    /// Новый входящий заказ — баннер поверх режима
    private void OnOrders(OrdersUi u) => Dispatcher.UIThread.Post(() =>
    {
        // Updates are ignored outside the mode.
        if (!Active) return;
        var fresh = PosDesignShellRules.NewIncoming(IncomingPairs(u), _known);
        if (fresh.Count == 0) return;
        // New ids are recorded before the banner shows so the next update does not repeat it.
        foreach (var id in fresh) _known.Add(id);
        _overlay?.ShowIncoming();
    });

    /// <summary>
    /// Both listed orders and orders awaiting acceptance are considered.
    /// </summary>
    private static IEnumerable<(string OrderId, string Source)> IncomingPairs(OrdersUi u)
        => u.Orders.Concat(u.AwaitingAcceptance).Select(o => (o.OrderId, o.Source));

    /// <summary>
    /// Only orders from incoming sources seed the seen set.
    /// </summary>
    private static IEnumerable<string> IncomingIds(OrdersUi u)
        => IncomingPairs(u).Where(o => PosDesignShellRules.IsIncomingSource(o.Source)).Select(o => o.OrderId);

    internal void IncomingExit()
    {
        // Keeps the draft for later, then opens the online orders screen.
        Exit(PosDesignExitKind.Later, auto: true);
        _shell.OpenOnlineOrders(true);
    }

    /// <summary>
    /// A fresh text lookup over the session's current texts on each access.
    /// </summary>
    internal PosDesignModeNamesTexts Names => new(S.Text);
    internal PosShell Shell => _shell;

    internal void OpenHelp() => _shell.Open(PosDesignEntrySheet.Help(this), "design-keys", SheetPlacement.Center, 520);

    /// Касания по версии: серия касаний включает или выключает безопасный вид
    public (string? Toast, bool Enable) TapVersion()
    {
        // A finished series toggles SafeView and returns no toast.
        var t = _taps.Tap();
        if (t.Enable) { SetSafeView(!S.SafeView, "taps"); return (null, true); }
        // Otherwise a toast with the remaining taps, when the rule returns a count.
        return (PosDesignShellRules.SafeTapsLeft(t) is { } left ? PosAppStrings.DesignModeSafeTaps(left) : null, false);
    }

    public void SetSafeView(bool on, string via)
    {
        // The setting itself changes at once, also during an edit.
        S.SetSafeView(on);
        // вид экрана перестраивается: безопасный вид идёт через предпросмотр
        if (!Active && !_starting) SetPreview(on || HasSavedPending());
        Log.Info("pos.design", PosDesignShellRules.SafeViewLog(on, via));
    }

    // ---- предпросмотр и досылка ----

    private bool _previewOn;

    /// Предпросмотр настройки на кассе
    private void SetPreview(bool on)
    {
        // Safe view keeps the preview on, since the preview is what strips the design.
        on |= S.SafeView;
        // Turning off an already-off preview is skipped; turning on re-installs the callback each
        // time.
        if (!on && !_previewOn) return;
        _previewOn = on;
        // Null removes the preview hook and the register shows its raw settings.
        S.SetViewPreview(on ? Preview : null);
    }

    /// <summary>
    /// Order: the open edit for this location, then SafeView, then the raw settings with no owner,
    /// else the outbox's waiting edit laid over them.
    /// </summary>
    private PosViewSettings Preview(string loc, PosViewSettings raw)
    {
        if (_session is { Closed: false } s && loc == _loc) return s.PreviewSettings(raw);
        // безопасный вид перекрывает всё
        if (S.SafeView) return PosSession.SafeViewOf(raw);
        if (Account is not { Length: > 0 } own) return raw;
        // файл точки из хранилища, иначе снимок, прочитанный при входе
        string? file = null;
        // The stored location file comes from the brand's data bucket; a read error is logged and
        // the entry snapshot is tried.
        try { file = S.Storage.PeekText(S.Auth.Sessions.Brand.DataBucket, PosViewSettingsRepository.LocationPath(own, loc)); }
        catch (Exception ex) { Log.Warn("pos.design", "файл точки для черновика на кассе", ex); }
        // The snapshot is used only for the same location it was read for.
        if (file is null && _sessionFile is { } sf && sf.Loc == loc) file = sf.File;
        // Context is given only for drafts made on this device.
        return S.DesignOutbox.OverlayView(own, loc, S.DeviceId, raw, file, d => d.DeviceId == S.DeviceId ? Context(d.StartedAt) : null);
    }

    /// Есть ли сохранённая, но не досланная правка с этого устройства
    private bool HasSavedPending()
    {
        if (Account is not { Length: > 0 } own) return false;
        // File-system and permission errors count as nothing pending; other errors propagate.
        try { return S.DesignOutbox.Store.List(own).Any(p => p.Saved && p.Draft.DeviceId == S.DeviceId); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { return false; }
    }

    private void OnPendingChanged(PosDesignPendingChange c)
    {
        // Written entries and other devices' entries do not change this register's preview.
        if (c.Written || c.DeviceId != S.DeviceId) return;
        // The change can arrive off the UI thread.
        OnUi(() =>
        {
            // During an edit the session's preview is left alone.
            if (Active || _starting) return;
            SetPreview(HasSavedPending());
        });
    }

    private void OnUi(Action a)
    {
        // Runs inline on the UI thread, otherwise queues it.
        if (Dispatcher.UIThread.CheckAccess()) a();
        else Dispatcher.UIThread.Post(a);
    }

    /// Досылка сохранённых правок владельца
    public async Task FlushAsync()
    {
        try
        {
            // With a file source override nothing is sent.
            if (FileSource is not null) return;
            // Same caching as AccountAsync: a null owner is asked for again next time.
            _account ??= await S.Auth.Sessions.CurrentOwnerIdAsync(S.Life);
            // Nothing is sent while an edit is open.
            if (_account is not { Length: > 0 } own || Active) return;
            // при первой досылке — предпросмотр сохранённой правки
            if (!_pendingArmed)
            {
                // The preview check for waiting edits runs once per instance, on the first send
                // attempt with an owner.
                _pendingArmed = true;
                OnUi(() => { if (!Active && !_starting && HasSavedPending()) SetPreview(true); });
            }

            // The outbox is given the storage path of each location and a context builder for
            // drafts from this device.
            var results = await S.DesignOutbox.FlushAsync(own,
                loc => PosViewSettingsRepository.LocationPath(own, loc),
                d => d.DeviceId == S.DeviceId ? Context(d.StartedAt) : null, S.Life);
            foreach (var (p, w) in results)
            {
                Log.Info("pos.design", "design.flush " + w.LogLine);
                // Files the server wrote are applied on the UI thread.
                if (w.Kind == PosDesignSaveKind.Saved && w.Text is { } written)
                    await Dispatcher.UIThread.InvokeAsync(() => S.ApplyWrittenDesignAsync(p.Draft.LocationId, written));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn("pos.design", "досылка настройки экрана", ex);
        }
    }

    /// <summary>
    /// Set at entry and kept after exit; Preview uses it only for the same location.
    /// </summary>
    private (string Loc, string File)? _sessionFile;
    /// <summary>
    /// Becomes true on the first send attempt that has an owner.
    /// </summary>
    private bool _pendingArmed;

    /// Подпись на кнопке сохранения: правка ждёт досылки или требует решения человека
    public string? PendingNote()
    {
        // For a saved waiting edit the limit text comes first, then the conflict text, then the
        // waiting badge; an unsaved or missing entry gives null.
        if (Account is not { Length: > 0 } own || S.Controller.Taking.Value.Location?.Id is not { } loc) return null;
        // A saved edit that needs a person's decision shows the limit or the conflict text instead of the
        // waiting badge.
        return S.DesignOutbox.Get(own, loc, S.DeviceId) is { Saved: true } pen
            ? pen.AtLimit ? PosAppStrings.DesignModeSaveLimit : pen.NeedsPerson ? PosAppStrings.DesignModePendingConflict : PosAppStrings.DesignModePendingBadge
            : null;
    }

    /// <summary>
    /// Target reads as this device when the file's device profile for this register is the
    /// workspace being edited, else as the workspace.
    /// </summary>
    internal string Title() => PosAppStrings.DesignModeTitle(
        _workspaceName ?? PosAppStrings.DesignModeTargetWorkspace,
        PosDesignSave.DeviceProfileId(_session?.Start.File, S.DeviceId) == _session?.Start.Workspace
            ? PosAppStrings.DesignModeTargetDevice
            : PosAppStrings.DesignModeTargetWorkspace);
}
