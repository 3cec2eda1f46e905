/*
 * Small helpers nested inside OrderTakingView: one-line delegates, the ad-screen management panel
 * and the steps around saving on a shared terminal. AdScreenScope holds one location's ad-screen
 * state, texts and banner note. AdMonitorPanel reads that scope in Build to lay out controls, and
 * writes it back in RunAsync after the client applies operations, then replaces Host's content
 * with a fresh build. Some panel buttons call RunAsync directly. Others only record a Choice (and,
 * for one screen, Target) and close Dialog without running anything. AfterSaveStep runs after an
 * order is saved and may start a new order, open table picking and lock the operator, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service.AdScreen;
using Garvora.Pos.Service.OrderReady;
using Garvora.Pos.Taking;
using Garvora.Print.Label;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    private sealed partial class Lambdas
    {
        /// <summary>
        /// Each With method returns a copy of the record made with `with`, with only one flag
        /// replaced; x itself is left unchanged.
        /// </summary>
        internal LabelFields WithBarcodeText(LabelFields x, bool v) => x with { BarcodeText = v };

        internal LabelFields WithQr(LabelFields x, bool v) => x with { Qr = v };

        internal LabelFields WithUnit(LabelFields x, bool v) => x with { Unit = v };

        internal LabelFields WithCategory(LabelFields x, bool v) => x with { Category = v };

        internal LabelFields WithStorage(LabelFields x, bool v) => x with { Storage = v };

        internal LabelFields WithExpiry(LabelFields x, bool v) => x with { Expiry = v };

        internal LabelFields WithPackedDate(LabelFields x, bool v) => x with { PackedDate = v };

        internal LabelFields WithSupplier(LabelFields x, bool v) => x with { Supplier = v };

        /// <summary>
        /// True only when Sub is neither null nor empty.
        /// </summary>
        internal bool HasSub(EmployeeEntry e) => !string.IsNullOrEmpty(e.Sub);

        internal string SubOf(EmployeeEntry e) => e.Sub;

        internal string GroupKey(IGrouping<string, EmployeeEntry> g) => g.Key;

        /// <summary>
        /// Uses the Name of the group's first entry, falling back to the group key when that Name
        /// is null.
        /// </summary>
        internal string GroupName(IGrouping<string, EmployeeEntry> g) => g.First().Name ?? g.Key;

        internal bool IsNotBlank(string s) => !string.IsNullOrWhiteSpace(s);

        /// <summary>
        /// Gives 0 to a call whose State equals the type's default value and 1 to any other, so an
        /// ascending sort on this rank puts default-state calls first.
        /// </summary>
        internal int CallStateRank(PosCallOrder c) => c.State != default ? 1 : 0;

        /// <summary>
        /// True when PosQuickTiles can find a tile id for the value.
        /// </summary>
        internal bool HasTileId(string r) => PosQuickTiles.IdOf(r) != null;

        /// <summary>
        /// Keeps letters and digits and turns every other character into '-', so mapping "A 1"
        /// gives "A-1".
        /// </summary>
        internal char SlugChar(char ch) => char.IsLetterOrDigit(ch) ? ch : '-';

        /// <summary>
        /// Reads Length directly, so a null string here throws instead of counting as empty.
        /// </summary>
        internal bool NotEmpty(string s) => s.Length > 0;

        internal void PlayScanWav(byte[] wav) => ScanWav.Play(wav);

        internal int ItemCount(CdnCategory c) => c.Items.Count;
    }

    #region โฆษณา

    /// <summary>ข้อมูลจอโฆษณาของสาขาที่เปิดดูอยู่</summary>
    private sealed class AdScreenScope
    {
        /// <summary>
        /// Scope shared by the panel: RunAsync replaces State and sets Note and NoteTone, and Build
        /// reads them to redraw.
        /// </summary>
        public OrderTakingView View;
        public AdScreenClient Client;
        public string Location;
        public AdScreenState State;
        public AdScreenTexts Texts;
        public string? Note;
        public BannerTone NoteTone;
        /// <summary>
        /// Maps item id to display name for the taken-off list; an id that is not found is shown
        /// with DeletedItem.
        /// </summary>
        public Dictionary<string, string> Items;

        internal void OpenOnSite()
        {
            // Opens the on-site view for this scope's location with its texts.
            View.OpenAdQuickOnSiteAsync(Location, Texts);
        }
    }

    /// <summary>แผงจัดการจอโฆษณา — หยุด/เล่นต่อ เปิด/ปิดจอ และรายการที่ถอดออก</summary>
    private sealed class AdMonitorPanel
    {
        /// <summary>
        /// Re-entry guard: while a run is in flight, further clicks return at once and send
        /// nothing.
        /// </summary>
        public bool Busy;
        public ContentControl Host;
        public AdAction Choice;
        public GarvoraDialog Dialog;
        public AdMonitorView? Target;
        public AdScreenScope Scope;

        /// <summary>
        /// Sends the given operations for the location, stores the returned state, turns the
        /// outcome into a banner note and rebuilds the panel.
        /// </summary>
        internal async Task RunAsync(params JsonObject[] ops)
        {
            if (Busy) return;
            Busy = true;
            AdOpsOutcome outcome;
            try
            {
                (outcome, Scope.State) = await Scope.Client.RunAsync(Scope.Location, Scope.State, ops, Scope.View.Session.Life);
            }
            catch (OperationCanceledException) when (Scope.View.Session.Life.IsCancellationRequested)
            {
                // When the session is cancelled the panel is left as it was: no note is set and
                // nothing is rebuilt. The finally block still clears Busy.
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is TaskCanceledException)
            {
                outcome = new AdOpsOutcome.Unavailable(ex.Message);
            }
            finally
            {
                // Busy is cleared before the rebuild so the new buttons can start another run.
                Busy = false;
            }

            var t = Scope.Texts;
            // Done gives a success note, and a rejection coded "forbidden" or with status 403
            // gives the read-only warning. Any other rejection gives SaveFailed with its code
            // appended, e.g. code "x" gives "<SaveFailed> (x)". Anything else, Unavailable
            // included, gives the unavailable error.
            var (note, tone) = outcome switch
            {
                AdOpsOutcome.Done => (t.Done, BannerTone.Success),
                AdOpsOutcome.Rejected r when r.Code == "forbidden" || r.Status == 403 => (t.ReadOnly, BannerTone.Warning),
                AdOpsOutcome.Rejected r => (t.SaveFailed + " (" + r.Code + ")", BannerTone.Error),
                _ => (t.Unavailable, BannerTone.Error),
            };
            Scope.Note = note;
            Scope.NoteTone = tone;
            // A forbidden rejection sets the view-wide _adForbidden flag, so this and later builds
            // drop every action button, and asks the view to render again.
            if (outcome is AdOpsOutcome.Rejected rejected && (rejected.Code == "forbidden" || rejected.Status == 403))
            {
                Scope.View._adForbidden = true;
                Scope.View.QueueRender();
            }
            // The panel is rebuilt after every run that is not cancelled, so new state and note
            // appear together.
            Host.Content = Build();
        }

        internal Control Build()
        {
            // One timestamp is taken so the location, every monitor and every exclusion are judged
            // against the same instant.
            var now = DateTimeOffset.UtcNow;
            var t = Scope.Texts;
            var state = Scope.State;
            var root = Ux.Column(8);
            var hint = Ux.Caption(t.CommandHint);
            hint.TextWrapping = TextWrapping.Wrap;
            root.Children.Add(hint);
            if (Scope.Note != null)
                root.Children.Add(Ux.Banner(Scope.Note, Scope.NoteTone, Ux.Id("pos-ad-screen-note")));

            bool readOnly = Scope.View._adForbidden;

            // Playing when the location is not paused; when paused with an end time, the time is
            // filled into LocationPausedUntil; otherwise the plain paused text is used.
            string locationStatus = !state.LocationPaused(now)
                ? t.StatusPlaying
                : state.LocationPause.Until is { } pausedUntil
                    ? AdScreenTexts.Fill(t.LocationPausedUntil, "time", Clock(pausedUntil))
                    : t.LocationPaused;

            // There is no location button when there are no monitors or the panel is read-only. A
            // paused location gets a resume button that runs at once; otherwise Pause only records
            // PauseAll and closes the dialog.
            Button? allButton = state.Monitors.Count == 0 || readOnly
                ? null
                : state.LocationPaused(now)
                    ? Ux.Button(t.ResumeAll, Ux.Id("pos-ad-screen-resume-all"),
                        () => RunAsync(AdScreenLogic.ResumeLocationOp()), ButtonKind.Tonal, true)
                    : Ux.Button(t.Pause, Ux.Id("pos-ad-screen-pause-all"),
                        () => { Choice = AdAction.PauseAll; Dialog.RequestClose(false); }, ButtonKind.Tonal, true);

            var location = Ux.Column(0,
                Ux.Text(t.LocationLabel, "Garvora.Text.Body", null, true, true),
                Ux.Caption(locationStatus));
            root.Children.Add(Ux.Group("pos-ad-screen-location",
                allButton is not null ? Ux.Split(location, allButton) : location, t.LocationLabel));

            if (state.Monitors.Count == 0)
                root.Children.Add(Ux.Group("pos-ad-screen-empty", Ux.Muted(t.NoScreens), null));

            var monitors = Ux.Column(6);
            foreach (var mon in state.Monitors)
            {
                // A paused monitor shows its end time only when its own pause is active and has
                // Until set. A monitor can also be shown as paused by other means, and then the
                // plain paused text is used.
                string status = state.StatusOf(mon, now) switch
                {
                    AdMonitorStatus.Paused => AdScreenState.Active(mon.Pause, now) && mon.Pause.Until is { } until
                        ? AdScreenTexts.Fill(t.StatusPausedUntil, "time", Clock(until))
                        : t.StatusPaused,
                    AdMonitorStatus.Off => t.StatusOff,
                    _ => t.StatusPlaying,
                };
                var info = Ux.Column(0,
                    Ux.Text(mon.Name, "Garvora.Text.Body", null, true, true),
                    Ux.Caption(status + " · " + AdScreenTexts.Fill(t.Slides, "n", mon.Slides.ToString(CultureInfo.CurrentCulture))));
                Control row = info;
                if (!readOnly)
                {
                    // Resume runs at once for this monitor's id, while Pause records PauseScreen
                    // with this monitor in Target and closes the dialog.
                    var pause = AdScreenState.Active(mon.Pause, now)
                        ? Ux.Button(t.Resume, Ux.Id("pos-ad-screen-resume"),
                            () => RunAsync(AdScreenLogic.ResumeOp(mon.Id)), ButtonKind.Tonal, true)
                        : Ux.Button(t.Pause, Ux.Id("pos-ad-screen-pause"),
                            () => { Choice = AdAction.PauseScreen; Target = mon; Dialog.RequestClose(false); }, ButtonKind.Tonal, mon.Enabled);
                    // The toggle sends the opposite of the monitor's current Enabled value.
                    var toggle = Ux.Button(mon.Enabled ? t.ShowOff : t.ShowOn, Ux.Id("pos-ad-screen-toggle"),
                        () => RunAsync(AdScreenLogic.SetEnabledOp(mon.Id, !mon.Enabled)), ButtonKind.Quiet, true);
                    row = Ux.Split(info, Ux.Row(pause, toggle));
                }
                monitors.Children.Add(Ux.Group("pos-ad-screen-monitor", row, mon.Name));
            }
            if (state.Monitors.Count > 0)
                root.Children.Add(Ux.Group("pos-ad-screen-monitors", monitors, null));

            // Only exclusions still in force at now are listed, and their count fills the section
            // heading.
            var excluded = state.LiveExclusions(now);
            root.Children.Add(Ux.Section(AdScreenTexts.Fill(t.TakenOff, "n", excluded.Count.ToString(CultureInfo.CurrentCulture))));
            var excludedList = Ux.Column(4);
            if (excluded.Count == 0)
                excludedList.Children.Add(Ux.Muted(t.IncludeEmpty));
            foreach (var ex in excluded)
            {
                string item = Scope.Items.TryGetValue(ex.ItemId, out var name) ? name : t.DeletedItem;
                // A null MonitorId means the exclusion covers all screens; an id with no matching
                // monitor falls back to the generic screen label.
                string screen = ex.MonitorId != null
                    ? state.Monitors.FirstOrDefault(x => x.Id == ex.MonitorId)?.Name ?? t.ScreenLabel
                    : t.AllScreens;
                // An exclusion without Until stays until it is included again by hand.
                string untilText = ex.Until is { } until
                    ? AdScreenTexts.Fill(t.UntilTime, "time", Clock(until))
                    : t.UntilManual;
                var info = Ux.Column(0,
                    Ux.Text(item, "Garvora.Text.Body", null, true, true),
                    Ux.Caption(screen + " · " + untilText));
                Control row = !readOnly
                    ? Ux.Split(info, Ux.Button(t.IncludeOne, Ux.Id("pos-ad-screen-include"),
                        () => RunAsync(AdScreenLogic.IncludeOp(ex.ItemId, ex.MonitorId)), ButtonKind.Quiet, true))
                    : info;
                excludedList.Children.Add(Ux.Group("pos-ad-screen-excluded", row, item));
            }
            root.Children.Add(Ux.Group("pos-ad-screen-excluded-list", excludedList, null));

            // The exclude button appears only when editable and at least one monitor exists.
            if (!readOnly && state.Monitors.Count > 0)
                root.Children.Add(Ux.Button(t.RemoveItem, Ux.Id("pos-ad-screen-exclude"),
                    () => { Choice = AdAction.Exclude; Dialog.RequestClose(false); }, ButtonKind.Tonal, true));
            if (readOnly)
                root.Children.Add(Ux.Banner(t.ReadOnly, BannerTone.Info, Ux.Id("pos-ad-screen-readonly")));

            foreach (var line in new[] { t.Delivery, t.UrgentHint, t.OpenOnSiteHint })
            {
                var caption = Ux.Caption(line);
                caption.TextWrapping = TextWrapping.Wrap;
                root.Children.Add(caption);
            }
            // Opening on site stays available even in read-only mode.
            root.Children.Add(Ux.Button(t.OpenOnSite, Ux.Id("pos-ad-screen-open-site"), Scope.OpenOnSite, ButtonKind.Quiet, true));
            return root;
        }
    }

    #endregion

    #region บันทึกเครื่องร่วม

    /// <summary>ขั้นหลังบันทึกออเดอร์ — เปิดออเดอร์ใหม่ เลือกโต๊ะ แล้วล็อกเครื่องถ้าตั้งไว้</summary>
    private sealed class AfterSaveStep
    {
        /// <summary>
        /// Before.Item1 goes into the lock note, and Before.Item2 is the order number when it was
        /// already known.
        /// </summary>
        public PosAfterSave After;
        public PosSharedSavePlan Plan;
        public OrderTakingView View;
        public (string, int?) Before;
        public string OrderId;

        internal void Run()
        {
            // PosAfterSave.None skips every step, including table picking.
            if (After == PosAfterSave.None) return;
            // A new order is started only when the plan keeps the order and no submit is in
            // progress.
            if (Plan.KeepOrder && !View.Ctl.Taking.Value.Submitting)
                View.Ctl.StartNewOrder(null, View._ui.Location?.Id, null);
            // Table picking starts for every After value other than None, before the lock check.
            View.PickTableAsync();
            if (After != PosAfterSave.Lock) return;

            // Falls back to looking up the saved order among the location's open bills when no
            // number was known beforehand.
            int? number = Before.Item2
                ?? View.Ctl.OpenBills(View._ui.Location?.Id).FirstOrDefault(o => o.OrderId == OrderId)?.OrderNumber;
            var texts = PosSharedTerminalTexts.ForLocale(View.Session.Locale);
            // Uses the number in invariant digits, otherwise the first eight characters of
            // OrderId. For example "1234abcd-99" gives "1234abcd", and a five-character id is used
            // whole.
            string label = number?.ToString(CultureInfo.InvariantCulture)
                ?? OrderId.Substring(0, Math.Min(8, OrderId.Length));
            View._shell.Models.Operator.Lock(PosSharedSave.LockNote(texts, Before.Item1, label));
        }
    }

    /// <summary>ตัวเลือกในกล่องของเครื่องร่วม — จำงานที่เลือกแล้วปิดกล่อง</summary>
    private sealed partial class SharedTerminalChoice
    {
        /// <summary>
        /// Stays null until a choice is made, and holds the task to run after the dialog closes.
        /// </summary>
        public Func<Task>? Run;
        public GarvoraDialog Dialog;
        public OrderTakingView View;
        public string OrderId;
        public PosSharedTerminalTexts Texts;

        internal void Choose(Func<Task> act)
        {
            // Run is stored before the dialog is asked to close, so it is already set when closing
            // finishes.
            Run = act;
            Dialog.RequestClose(false);
        }

        internal void ChooseProceed() => Choose(ProceedAsync);

        internal void ChoosePrintBill() => Choose(PrintBillAsync);

        /// <summary>
        /// Prints the table bill, passing false as the option.
        /// </summary>
        internal Task PrintBillAsync() => View.PrintTableBillAsync(false);
    }

    #endregion
}
