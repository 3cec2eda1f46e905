/*
 * A modal sheet for listing, adding, editing, removing, importing and exporting keypad bindings.
 * When there is no draft it shows the list; once a Draft exists it shows the edit steps.
 * StartListen switches HID capture off, hooks tunnelling key and text handlers on the shell, and
 * starts a timeout until a trigger is detected. Save merges the draft through PosKeypad.Put, and
 * Commit then persists the result via KeypadStore before replacing _list and notifying the
 * order-taking view. Users without hall-admin rights get add, import, edit and remove controls
 * disabled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Garvora.Pos.App.Ui;
using Garvora.Orders.Hall;
using Garvora.Pos.Service.Keypad;
using Garvora.Scan.Linux;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
namespace Garvora.Pos.App.Screens;
/// <summary>
/// HID keyboard-shortcut setup (changes need hall-admin rights): list, listen-to-add, edit, remove, import, export.
/// </summary>
internal sealed class KeypadSetupView : UserControl, IPosSheet
{
    /// <summary>
    /// One filter shared by both pickers: import offers it together with "all files", export offers
    /// only it.
    /// </summary>
    private static readonly FilePickerFileType JsonFiles = new("JSON") { Patterns = new[] { "*.json" } };
    /// <summary>
    /// Mutable edit state for one binding: a new Id for an add, or the existing Id for an edit so
    /// that Put replaces that entry; Search keeps the dish search text across re-renders.
    /// </summary>
    private sealed class Draft
    {
        public required string Id;
        public KeypadTrigger? Trigger;
        public string? ActionId, Arg;
        public bool Listening, TimedOut;
        public string Search = "";
    }
    private readonly PosShell _shell;
    private readonly OrderTakingView _taking;
    private readonly PosKeypadTexts _t;
    private readonly bool _canEdit;
    private readonly ContentControl _body;
    private readonly ContentControl _footer;
    /// <summary>
    /// The persisted bindings; Commit replaces this only after the store has saved the new list
    /// successfully.
    /// </summary>
    private IReadOnlyList<KeypadBinding> _list;
    private string? _message;
    private Draft? _draft;
    /// <summary>
    /// Non-null exactly while listening; StopListen uses it as a guard so the handlers are removed
    /// and the HID mode restored only once.
    /// </summary>
    private PosKeypadCapture? _capture;
    /// <summary>
    /// One-shot timer restarted on every text input; 400 ms after the last character it asks the
    /// capture to settle the typed sequence into a trigger.
    /// </summary>
    private readonly DispatcherTimer _settle;
    /// <summary>
    /// Limits listening to 6 seconds; when it fires, the draft is marked TimedOut so step 1 shows a
    /// warning.
    /// </summary>
    private readonly DispatcherTimer _timeout;
    /// <summary>
    /// The HID capture mode saved by StartListen and restored by StopListen.
    /// </summary>
    private HidCaptureMode _hidBefore;
    /// <summary>
    /// Kept as fields so the same delegate instances can later be passed to RemoveHandler.
    /// </summary>
    private readonly EventHandler<KeyEventArgs> _onKey;
    private readonly EventHandler<TextInputEventArgs> _onText;
    public KeypadSetupView(PosShell shell, OrderTakingView taking)
    {
        _shell = shell;
        _taking = taking;
        _t = PosKeypadTexts.ForLocale(shell.Session.Locale);
        _canEdit = shell.Session.CanHallAdmin;
        _list = taking.KeypadStore.Load();
        _settle = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(400) };
        _settle.Tick += (_, _) =>
        {
            _settle.Stop();
            // Settle may produce no trigger, in which case listening simply continues until the
            // timeout.
            if (_capture?.Settle() is { } t) Detected(t);
        };
        _timeout = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromSeconds(6) };
        _timeout.Tick += (_, _) =>
        {
            _timeout.Stop();
            var d = _draft;
            // A detected trigger or a cancel has already ended listening, so a late tick does
            // nothing.
            if (d is null || !d.Listening) return;
            StopListen();
            d.TimedOut = true;
            Render();
        };
        _onKey = OnListenKey;
        _onText = OnListenText;
        _body = new ContentControl { IsTabStop = false, Focusable = false };
        _footer = new ContentControl { IsTabStop = false, Focusable = false };
        Content = PosSheet.Frame(_t.Title, _body, () => shell.Close(this), "pos-kp-modal", _footer, null, null);
        // _draft is still null here, so the list view is shown first.
        Render();
    }
    /// <summary>
    /// Leaves the edit view and discards the draft; returns false when there was no draft, leaving
    /// back navigation to the caller.
    /// </summary>
    public bool OnBack()
    {
        if (_draft is null) return false;
        StopListen();
        _draft = null;
        Render();
        return true;
    }
    /// <summary>
    /// While listening, Enter is consumed. Otherwise a valid draft is saved, which clears _draft,
    /// so the result is true only when an unsaveable draft stays open; in the list view the result
    /// is false.
    /// </summary>
    public bool OnEnter()
    {
        if (_draft is { Listening: true }) return true;
        if (_draft is { } d && CanSave(d)) Save();
        return _draft is not null;
    }
    /// <summary>
    /// Ensures the handlers are detached and the HID mode is restored when the sheet closes
    /// mid-capture.
    /// </summary>
    public void OnClosed() => StopListen();
    // ---- Render --------------------------------------------------------------------
    private void Render()
    {
        var d = _draft;
        if (d is null) RenderList(); else RenderEdit(d);
    }
    /// <summary>
    /// Rebuilds both the body and the footer from _list and _message on every call.
    /// </summary>
    private void RenderList()
    {
        var root = Ux.Column();
        var help = Ux.Caption(_t.Help);
        help.TextWrapping = TextWrapping.Wrap;
        root.Children.Add(Ux.Group("pos-kp-help", help));
        if (!_canEdit)
        {
            root.Children.Add(Ux.Banner(_t.NeedRight, BannerTone.Info, Ux.Id("pos-kp-need-right")));
        }
        var message = _message;
        if (message is not null)
        {
            root.Children.Add(Ux.Group("pos-kp-import-msg", Ux.Text(message, "Garvora.Text.Body", null, true, true)));
        }
        var cards = Ux.Column(4);
        if (_list.Count == 0)
        {
            cards.Children.Add(Ux.Group("pos-kp-empty", Ux.Muted(_t.NoBindings)));
        }
        foreach (var b in _list)
        {
            cards.Children.Add(BindingRow(b));
        }
        root.Children.Add(Ux.Group("pos-kp-list", cards));
        _body.Content = root;
        // Adding creates a draft and starts listening at once, skipping the idle step-1 state.
        var add = Ux.Button("＋ " + _t.AddBinding, Ux.Id("pos-kp-add"), () =>
        {
            _message = null;
            _draft = new Draft { Id = PosKeypad.NewId() };
            StartListen();
        }, ButtonKind.Primary, enabled: _canEdit);
        var import = Ux.Button("⬆ " + _t.Import, Ux.Id("pos-kp-import"), () => _ = ImportAsync(), enabled: _canEdit);
        // Export is only possible when there is at least one binding, regardless of rights.
        var export = Ux.Button("⬇ " + _t.Export, Ux.Id("pos-kp-export"), () => _ = ExportAsync(), enabled: _list.Count > 0);
        var done = Ux.Button(_t.Done, Ux.Id("pos-kp-done"), () => _shell.Close(this));
        _footer.Content = PosSheet.Actions(import, export, add, done);
    }
    private Control BindingRow(KeypadBinding b)
    {
        // Example: a percent action with arg "10" gives its action label plus ": 10%"; if both
        // parts are empty, the raw ActionId is shown.
        var summary = _t.Action(b.ActionId) + ArgLabel(b.ActionId, b.ActionArg);
        summary = summary is { Length: > 0 } ? summary : b.ActionId;
        var main = Ux.Column(2);
        var pill = Ux.Pill(PosKeypad.Label(b.Trigger), BannerTone.Info);
        pill.HorizontalAlignment = HorizontalAlignment.Left;
        main.Children.Add(pill);
        main.Children.Add(Ux.Text(summary, "Garvora.Text.Body", null, false, true));
        // Bindings that PosKeypad.Runs rejects are still listed, with a warning caption.
        if (!PosKeypad.Runs(b))
        {
            var warn = Ux.Caption(_t.Unavailable);
            Ux.Res(warn, TextBlock.ForegroundProperty, "Pos.WarningText");
            main.Children.Add(Ux.Group("pos-kp-unavailable-" + b.Id, warn));
        }
        var edit = Ux.Button("✎ " + _t.Edit, Ux.Id("pos-kp-edit-" + b.Id), () => Edit(b));
        var remove = Ux.Button("🗑 " + _t.Remove, Ux.Id("pos-kp-remove-" + b.Id), () => Remove(b), ButtonKind.Danger);
        remove.Margin = new Thickness(6, 0, 0, 0);
        var actions = Ux.Row(edit, remove);
        // The row stays visible without rights; only its edit and remove buttons are disabled.
        actions.IsEnabled = _canEdit;
        var row = Ux.Split(main, actions);
        row.Margin = new Thickness(0, 4, 0, 4);
        return Ux.Group("pos-kp-binding-" + b.Id, row, PosKeypad.Label(b.Trigger) + " — " + summary);
    }
    // ---- Argument text: an actionArg looks like a UUID, but it is never one to the user ---
    private string ArgLabel(string actionId, string? arg)
    {
        // Arguments are ids or numbers; item and category ids are mapped to menu names, falling
        // back to the raw id when no match exists.
        if (string.IsNullOrEmpty(arg)) return "";
        return PosKeypad.Action(actionId)?.Arg switch
        {
            KeypadArg.Item => ": " + (Items().FirstOrDefault(i => i.Id == arg)?.Name ?? arg),
            KeypadArg.Category => ": " + (_taking.KeypadCategories.FirstOrDefault(c => c.Id == arg)?.Name ?? arg),
            KeypadArg.Percent => ": " + arg + "%",
            _ => "",
        };
    }
    /// <summary>
    /// Lazily yields each menu item once across all categories, comparing Ids ordinally; the first
    /// occurrence wins.
    /// </summary>
    private IEnumerable<CdnMenuItem> Items()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in _taking.KeypadCategories)
        {
            foreach (var it in c.Items)
            {
                if (seen.Add(it.Id)) yield return it;
            }
        }
    }
    /// <summary>
    /// Step 1 has three states: listening, a captured trigger with a recapture button, or an idle
    /// listen button with an optional timeout banner.
    /// </summary>
    private void RenderEdit(Draft d)
    {
        var root = Ux.Column();
        // Step 1: listen.
        if (d.Listening)
        {
            root.Children.Add(Ux.Group("pos-kp-listening", Ux.Banner("⌨ " + _t.Listening, BannerTone.Info)));
        }
        else if (d.Trigger is { } t)
        {
            var recap = Ux.Split(Ux.Text(_t.Detected.Replace("{trigger}", PosKeypad.Label(t), StringComparison.Ordinal), "Garvora.Text.Body", null, true, true),
                Ux.Button(_t.Recapture, Ux.Id("pos-kp-listen"), StartListen));
            root.Children.Add(Ux.Group("pos-kp-captured", recap));
        }
        else
        {
            if (d.TimedOut)
            {
                root.Children.Add(Ux.Banner(_t.CaptureTimeout, BannerTone.Warning, Ux.Id("pos-kp-capture-error")));
            }
            var listen = Ux.Button("⌨ " + _t.Listen, Ux.Id("pos-kp-listen"), StartListen, ButtonKind.Primary);
            listen.HorizontalAlignment = HorizontalAlignment.Left;
            root.Children.Add(listen);
        }
        // Step 2: pick an action once we have a trigger.
        if (d.Trigger is not null && !d.Listening)
        {
            root.Children.Add(Ux.Section(_t.PickAction));
            var grid = new WrapPanel();
            foreach (var a in PosKeypad.Actions)
            {
                // Actions not marked OnPc are hidden, except the draft's current action, so an
                // existing binding keeps its selection visible.
                if (!a.OnPc && d.ActionId != a.Id) continue;
                var id = a.Id;
                var chip = Ux.Chip(_t.Action(id), d.ActionId == id, Ux.Id("pos-kp-action-" + id), () =>
                {
                    // Switching to a different action drops the old argument, because argument
                    // kinds differ between actions.
                    if (d.ActionId != id) d.Arg = null;
                    d.ActionId = id;
                    Render();
                });
                chip.Margin = new Thickness(0, 0, 6, 6);
                grid.Children.Add(chip);
            }
            root.Children.Add(grid);
            var chosen = PosKeypad.Action(d.ActionId);
            if (chosen is not null && chosen.Arg != KeypadArg.None)
            {
                root.Children.Add(ArgPicker(d, chosen.Arg));
            }
            // Taken ignores the draft's own Id, so editing a binding does not warn about itself;
            // the warning waits until an action is chosen.
            if (d.Trigger is { } tr && PosKeypad.Taken(_list, tr, d.Id) is { } other && d.ActionId is not null)
            {
                var msg = _t.DuplicateWarn.Replace("{action}", _t.Action(other.ActionId), StringComparison.Ordinal);
                root.Children.Add(Ux.Banner(msg, BannerTone.Warning, Ux.Id("pos-kp-dup-warn")));
            }
        }
        _body.Content = root;
        var cancel = Ux.Button(_t.Cancel, Ux.Id("pos-kp-cancel-add"), () => OnBack());
        // When another binding already uses the trigger, the save button turns into Overwrite; Put
        // then decides how the lists merge.
        var taken = d.Trigger is { } tk ? PosKeypad.Taken(_list, tk, d.Id) is not null : false;
        var save = Ux.Button(taken ? _t.Overwrite : _t.Save,
            taken ? Ux.Id("pos-kp-dup-overwrite") : Ux.Id("pos-kp-save"), Save, ButtonKind.Primary, enabled: CanSave(d));
        _footer.Content = PosSheet.Actions(cancel, save);
    }
    /// <summary>
    /// Any kind other than Category or Percent, including Item, gets the dish picker.
    /// </summary>
    private Control ArgPicker(Draft d, KeypadArg kind) => kind switch
    {
        KeypadArg.Category => CategoryPicker(d),
        KeypadArg.Percent => PercentPicker(d),
        _ => DishPicker(d),
    };
    /// <summary>
    /// The trimmed raw text is stored and validated only by ArgOk; just the footer refreshes, so
    /// the input keeps focus while typing.
    /// </summary>
    private Control PercentPicker(Draft d)
    {
        var input = Ux.Input(Ux.Id("pos-kp-arg-percent"), _t.ArgPercent, d.Arg ?? "", false, true, 6);
        input.TextChanged += (_, _) =>
        {
            d.Arg = (input.Text ?? "").Trim();
            RenderFooterOnly(d);
        };
        return Ux.Labeled(_t.ArgPercent, input);
    }
    /// <summary>
    /// Choosing a category triggers a full Render, so the selected chip and the save button update
    /// together.
    /// </summary>
    private Control CategoryPicker(Draft d)
    {
        var flow = new WrapPanel();
        foreach (var c in _taking.KeypadCategories)
        {
            var id = c.Id;
            var chip = Ux.Chip(c.Name, d.Arg == id, Ux.Id("pos-kp-arg-" + id), () =>
            {
                d.Arg = id;
                Render();
            });
            chip.Margin = new Thickness(0, 0, 6, 6);
            flow.Children.Add(chip);
        }
        return Ux.Labeled(_t.ArgCategory, flow);
    }
    /// <summary>
    /// The search matches case-insensitively in the current culture and shows at most 40 items.
    /// Fill rebuilds only the results area, so the search box is never recreated while typing.
    /// </summary>
    private Control DishPicker(Draft d)
    {
        var root = Ux.Column(4);
        var search = Ux.Input(Ux.Id("pos-kp-search"), _t.SearchPlaceholder, d.Search, false, false, 80);
        var found = new ContentControl { IsTabStop = false, Focusable = false };
        search.TextChanged += (_, _) =>
        {
            d.Search = search.Text ?? "";
            Fill();
        };
        void Fill()
        {
            var q = d.Search.Trim();
            var flow = new WrapPanel();
            foreach (var it in Items().Where(i => q.Length == 0 || i.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).Take(40))
            {
                var id = it.Id;
                var chip = Ux.Chip(it.Name, d.Arg == id, Ux.Id("pos-kp-arg-" + id), () =>
                {
                    d.Arg = id;
                    // Refilling marks the newly selected chip; the footer refresh then enables
                    // save.
                    Fill();
                    RenderFooterOnly(d);
                });
                chip.Margin = new Thickness(0, 0, 6, 6);
                flow.Children.Add(chip);
            }
            found.Content = flow;
        }
        Fill();
        root.Children.Add(search);
        root.Children.Add(found);
        return Ux.Labeled(_t.ArgDish, root);
    }
    // Refresh only the save button's enabled state, so the search field keeps its focus while typing.
    private void RenderFooterOnly(Draft d)
    {
        // Expects the cancel/save pair built by RenderEdit; any other footer shape is left
        // untouched.
        if (_footer.Content is not Panel { Children.Count: 2 } row) return;
        if (row.Children[1] is not Button save) return;
        save.IsEnabled = CanSave(d);
    }
    // ---- Mutations / IO (the single screen does the talking; the pure rules are in PosKeypad) ---
    private static bool CanSave(Draft d)
    {
        // A draft that is still listening or has no trigger can never be saved.
        if (d is not { Listening: false, Trigger: not null }) return false;
        var a = PosKeypad.Action(d.ActionId);
        return a is not null && (a.Arg == KeypadArg.None || ArgOk(a.Arg, d.Arg));
    }
    /// <summary>
    /// For Percent, a comma becomes a dot and the text is parsed invariantly with the range (0,
    /// 100]: "12,5" gives 12.5 and passes, while "0" and "150" fail. Any other kind only needs a
    /// non-empty argument.
    /// </summary>
    private static bool ArgOk(KeypadArg kind, string? arg) => kind == KeypadArg.Percent
        ? double.TryParse(arg?.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var p) && p > 0 && p <= 100
        : !string.IsNullOrEmpty(arg);
    private void Edit(KeypadBinding b)
    {
        _message = null;
        // Editing reuses the binding's Id and trigger and opens at step 2 without listening.
        _draft = new Draft { Id = b.Id, Trigger = b.Trigger, ActionId = b.ActionId, Arg = b.ActionArg };
        Render();
    }
    /// <summary>
    /// Removal commits a copy without the binding's Id; a failed store save leaves the list as it
    /// was.
    /// </summary>
    private void Remove(KeypadBinding b) => Commit(_list.Where(x => x.Id != b.Id).ToList());
    private void Save()
    {
        var d = _draft;
        if (d is null || !CanSave(d)) return;
        // The percent comma is normalised to a dot before storing; actions without an argument
        // store null.
        var arg = PosKeypad.Action(d.ActionId)!.Arg == KeypadArg.None ? null : d.Arg?.Replace(',', '.');
        // Clearing the draft first means the following Render shows the list, whether or not the
        // commit succeeds.
        _draft = null;
        Commit(PosKeypad.Put(_list, new KeypadBinding(d.Id, d.Trigger!, d.ActionId!, arg)));
    }
    /// <summary>
    /// On a store failure only the message changes and _list is kept; on success the list is
    /// replaced, the order-taking view is told, and the list is re-rendered.
    /// </summary>
    private void Commit(IReadOnlyList<KeypadBinding> next)
    {
        if (!_taking.KeypadStore.Save(next))
        {
            _message = _t.ImportError;
            Render();
            return;
        }
        _list = next;
        _taking.KeypadChanged();
        Render();
    }
    private async Task ImportAsync()
    {
        // Without a storage provider able to open files, an error is shown instead of a picker.
        var files = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (files is null || !files.CanOpen)
        {
            _message = _t.ImportError;
            Render();
            return;
        }
        var picked = await files.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new[] { JsonFiles, FilePickerFileTypes.All },
        });
        // A cancelled picker returns without a message or a re-render.
        if (picked.Count == 0) return;
        try
        {
            string text;
            await using (var stream = await picked[0].OpenReadAsync())
            {
                using var reader = new StreamReader(stream);
                text = await reader.ReadToEndAsync();
            }
            var parsed = PosKeypad.Parse(text, null);
            // An empty parse result is turned into a JsonException, so it ends in the same import
            // error as malformed JSON.
            if (parsed.Count == 0) throw new JsonException("no bindings");
            Commit(parsed);
            // Commit assigns _list = parsed only when the store saved it, so identity tells
            // success apart; on failure Commit has already set the error message.
            if (ReferenceEquals(_list, parsed)) _message = _t.Imported.Replace("{count}", parsed.Count.ToString(System.Globalization.CultureInfo.CurrentCulture), StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is JsonException || ex is System.IO.IOException || ex is UnauthorizedAccessException)
        {
            _message = _t.ImportError;
        }
        // Re-renders so the import result or error message appears in the list view.
        Render();
    }
    // ---- Export -------------------------------------------------------------------
    private async Task ExportAsync()
    {
        var files = TopLevel.GetTopLevel(this)?.StorageProvider;
        // Without save support, export does nothing and shows no message.
        if (files is null || !files.CanSave) return;
        // One timestamp feeds both the suggested file name and the file contents.
        var now = DateTimeOffset.UtcNow;
        var file = await files.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = PosKeypad.ExportFileName(now),
            DefaultExtension = "json",
            FileTypeChoices = new[] { JsonFiles },
        });
        if (file is null) return;
        try
        {
            // The writer is disposed before the stream, flushing the text into it.
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(PosKeypad.ToFile(_list, now));
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
        {
            // On an I/O or access error, the exception text is shown as the message; a successful
            // export shows nothing.
            _message = ex.Message;
            Render();
        }
    }
    // ---- Recording ----------------------------------------------------------------
    private void StartListen()
    {
        var d = _draft;
        if (d is null) return;
        // Resets any earlier capture first, so handlers are never attached twice and the saved HID
        // mode is not overwritten with Off.
        StopListen();
        d.Listening = true;
        d.TimedOut = false;
        _capture = new PosKeypadCapture();
        // The current HID capture mode is saved and switched off for as long as listening lasts.
        _hidBefore = _shell.Hid.CaptureMode;
        _shell.Hid.CaptureMode = HidCaptureMode.Off;
        // Tunnel routing with handledEventsToo lets the shell see keys before its children, even
        // when they were already handled.
        _shell.AddHandler(InputElement.KeyDownEvent, _onKey, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        _shell.AddHandler(InputElement.TextInputEvent, _onText, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
        _timeout.Start();
        TopLevel.GetTopLevel(this)?.Focus();
        Render();
    }
    private void StopListen()
    {
        _settle.Stop();
        _timeout.Stop();
        // The timers are stopped on every call; the rest runs only while a capture exists.
        if (_capture is null) return;
        _capture = null;
        _shell.RemoveHandler(InputElement.KeyDownEvent, _onKey);
        _shell.RemoveHandler(InputElement.TextInputEvent, _onText);
        _shell.Hid.CaptureMode = _hidBefore;
        if (_draft is { } d) d.Listening = false;
    }
    /// <summary>
    /// Monotonic millisecond ticks, used by the capture to time strokes and characters.
    /// </summary>
    private static long Now() => Environment.TickCount64;
    private void OnListenKey(object? sender, KeyEventArgs e)
    {
        var c = _capture;
        // Escape is left unhandled, so it still reaches the rest of the window.
        if (c is null || e.Key == Key.Escape) return;
        // Every other key is swallowed during capture, even one that yields no stroke.
        e.Handled = true;
        if (OrderTakingView.StrokeOf(e) is not { } stroke) return;
        var t = c.OnKey(stroke, Now()).Trigger;
        if (t is not null) Detected(t);
    }
    private void OnListenText(object? sender, TextInputEventArgs e)
    {
        var c = _capture;
        // Empty input and control characters are ignored and left unhandled.
        if (c is null || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;
        e.Handled = true;
        c.OnChar(e.Text, Now());
        // Restarting the timer means the sequence is settled 400 ms after the last character, not
        // the first.
        _settle.Stop();
        _settle.Start();
    }
    /// <summary>
    /// Ignored when the draft is already gone; otherwise it ends listening, stores the trigger, and
    /// the re-render moves on to action selection.
    /// </summary>
    private void Detected(KeypadTrigger t)
    {
        var d = _draft;
        if (d is null) return;
        StopListen();
        d.Trigger = t;
        Render();
    }
}
