/*
 * Closes the open order as a staff or guest meal. It checks the network and that the subtotal is
 * positive, then loads the location's staff and its meal policy. It shows a dialog whose sections
 * are redrawn by a StaffMealChoice and reopens the dialog until the draft has no problem or the
 * user cancels. It asks for an approval when one is needed, closes through the controller, and
 * starts a new ticket only on success. A manager who may save the policy also gets an inline norm
 * editor, whose saved policy is handed back to the choice. The rest of the file holds shared
 * timing constants, design lookup tables, and helpers for receipt-paper previews and
 * command-context flags.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Taking.LineStaff;
using Garvora.Pos.ManagerAssist;
using Garvora.Pos.Service.Appointments;
using Garvora.Pos.Service.Parcels;
using Garvora.Pos.Service.School;
using Garvora.Print.Render;
using Garvora.Scan.Linux;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>Стадия приёма заказа</summary>
public sealed partial class OrderTakingView : UserControl
{
    private async Task StaffMealAsync()
    {
        PosCompTexts t = CompTexts;
        // Without a location the method returns with no message.
        if (_ui.Location is not { } loc)
        {
            return;
        }
        if (!Session.Network.IsOnline())
        {
            Session.ShowFlash(t.NeedsNetwork);
            return;
        }

        // While an existing target order is being edited, the subtotal comes from its saved lines
        // rather than the lines being entered.
        IReadOnlyList<Garvora.Orders.Taking.TicketLine> forSubtotal =
            _ui.TargetOrder is null ? _ui.Lines : _ui.SavedLines;
        double subtotal = PosStaffMeal.Subtotal(forSubtotal);
        // A zero or negative subtotal leaves nothing to close, so the method returns silently.
        if (subtotal <= 0)
        {
            return;
        }
        string cur = _ui.Currency;
        // The policy request starts before the staff list is awaited, so the two run concurrently;
        // the policy task is awaited only after staff loading succeeds or falls back.
        Task<StaffMealPolicy> policyTask = Ctl.StaffMealPolicyAsync(loc.Id);
        IReadOnlyList<EmployeeEntry> staff;
        try
        {
            staff = PosStaffMeal.Staff(await Session.Staff.EmployeesAsync(Session.Life), loc.Id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Жгущийся сод.ли персонал не закрывает заказ: деньги не просят, а вернётся сам
            Session.Log.Warn("staff-meal", "сотрудники точки", ex);
            staff = [];
        }
        StaffMealPolicy policy = await policyTask;
        IReadOnlyList<StaffMealEntry> day = Ctl.StaffMealsToday();
        string kind = "staff";
        // The operator's sub is preferred over the signed-in user's, and the matching staff entry
        // is found by equal Sub.
        string? meSub = Session.Operator.Value.Operator?.Sub ?? Session.Me.Value?.Sub;
        EmployeeEntry? me = staff.FirstOrDefault(e => e.Sub == meSub);
        string? meName = PosStaffMeal.MeName(Session.Operator.Value.Operator?.Name, me?.Name ?? Session.Me.Value?.Name);
        string? pickedSub = null;
        string? pickedName = null;
        bool showErrors = false;
        Garvora.Pos.Money.RolePermissions perm = Session.Operator.Value.Permissions;
        bool manager = LifecycleManager;
        ContentControl kindHost = new() { IsTabStop = false, Focusable = false };
        ContentControl staffHost = new() { IsTabStop = false, Focusable = false };
        ContentControl usageHost = new() { IsTabStop = false, Focusable = false };
        ContentControl errorHost = new() { IsTabStop = false, Focusable = false };
        TextBox search = Ux.Input(Ux.Id("pos-staff-meal-search"), t.StaffSearch, "", false, false, 60);
        TextBox note = Ux.Input(Ux.Id("pos-staff-meal-note"), t.NoteLabel, "", false, false, 200);
        ContentControl meHost = new() { IsTabStop = false, Focusable = false };
        ContentControl staffListHost = new() { IsTabStop = false, Focusable = false };
        StackPanel? staffBlock = null;
        GarvoraDialog? dlg = null;
        // The choice object holds the dialog state and the hosts it fills, so every redraw goes
        // through its Fill and every result through its Draft.
        StaffMealChoice choice = new()
        {
            meSub = meSub, staff = staff, meName = meName, day = day, kind = kind, policy = policy, subtotal = subtotal,
            note = note, kindHost = kindHost, t = t, meHost = meHost, search = search, staffListHost = staffListHost,
            staffHost = staffHost, cur = cur, manager = manager, usageHost = usageHost, errorHost = errorHost, view = this,
        };
        // Section and RenderStaffList both run the same full Fill, so a keystroke in the search or
        // note box redraws every section, not just the list.
        void Section() => choice.Fill();
        void RenderStaffList() => choice.Fill();
        StaffMealDraft CurrentDraft() => choice.Draft();

        search.TextChanged += (_, _) => RenderStaffList();
        note.TextChanged += (_, _) => Section();

        TextBlock intro = Ux.Caption(t.Intro);
        intro.TextWrapping = TextWrapping.Wrap;
        TextBlock menuValue = Ux.Text(
            PosCompTexts.Fill(t.MenuValue, "sum", Ux.Price(subtotal, cur)),
            "Garvora.Text.Body", null, true, true);
        TextBlock normOnSite = Ux.Caption(t.NormOnSite);
        normOnSite.TextWrapping = TextWrapping.Wrap;
        StackPanel body = Ux.Column(8,
            intro,
            kindHost,
            staffHost,
            Ux.Labeled(t.NoteLabel, note),
            Ux.Group("pos-staff-meal-menu-value", menuValue, null),
            usageHost,
            errorHost,
            TodayBlock(t, day, cur, nameOf: sub => staff.FirstOrDefault(e => e.Sub == sub)?.Name));
        // Норму задаёт управляющий: без права касса не показывает редактор
        if (manager && Ctl.CanSaveStaffMealPolicy)
        {
            // The editor reads the live policy through CurrentPolicy and pushes a saved one
            // through SetPolicy, so the choice checks the draft against the new norm without
            // reopening the screen.
            body.Children.Add(NormEditor(t, loc.Id, choice.CurrentPolicy, choice.SetPolicy));
        }
        body.Children.Add(normOnSite);
        // The first Fill runs before any dialog exists, so the hosts have content when the dialog
        // first shows.
        Section();
        // The scroll viewer is built once and reused by every dialog created in the loop, which
        // keeps the user's edits between attempts.
        ScrollViewer scroll = new() { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 640 };

        while (true)
        {
            // A fresh dialog is built on each pass; IsPrimaryEnabled reads the submitting flag
            // only at creation.
            dlg = new GarvoraDialog
            {
                Title = "🍱 " + t.Title,
                Content = scroll,
                PrimaryText = t.Confirm,
                SecondaryText = t.Cancel,
                IsPrimaryEnabled = !_ui.Submitting,
                PrimaryTestId = Ux.Id("pos-staff-meal-confirm"),
                SecondaryTestId = Ux.Id("pos-staff-meal-cancel")
            };
            choice.dlg = dlg;
            bool ok = await GarvoraDialogs.ShowAsync(this, dlg.TestId("pos-staff-meal-modal"));
            // The content is detached after closing because an Avalonia control can have only one
            // parent, and the next dialog reattaches the same scroll viewer.
            dlg.Content = null;
            if (!ok)
            {
                return;
            }
            // When the draft has a problem, errors are turned on and redrawn, and the dialog
            // reopens instead of closing the order.
            if (PosStaffMeal.Problem(CurrentDraft()) != StaffMealProblem.None)
            {
                choice.showErrors = true;
                Section();
                continue;
            }
            break;
        }

        // The draft is read again after the loop so that it reflects the final accepted state.
        StaffMealDraft draft = CurrentDraft();
        string reasonLabel = choice.kind == "guest" ? t.ReasonGuest : t.ReasonStaff;

        Garvora.Orders.Taking.ReceiptApproval? granted = null;
        // If approval is needed and the request returns null, the method ends without closing the
        // order.
        if (PosStaffMeal.NeedsApproval(draft, manager, perm))
        {
            granted = TakingApprovals.ToTaking(await _shell.Models.Operator.RequestApprovalAsync(
                ApprovalKind.StaffMeal,
                PosStaffMeal.Detail(draft, reasonLabel)));
            if (granted is null)
            {
                return;
            }
        }
        // CompFlash reports the outcome either way, but a new ticket starts only when the close
        // succeeded.
        CompResult r = await Ctl.CloseAsStaffMealAsync(draft, reasonLabel, granted);
        CompFlash(r, t.Done);
        if (r.Ok)
        {
            _taking.NewTicket();
        }
    }

    /// <summary>
    /// Builds the per-day norm form. Both fields are prefilled from the current policy, with zero
    /// shown as an empty field, meaning no limit is set.
    /// </summary>
    private Control NormEditor(PosCompTexts t, string locationId, Func<StaffMealPolicy> current, Action<StaffMealPolicy> applied)
    {
        StaffMealPolicy @base = current();
        TextBox count = Ux.Input(Ux.Id("pos-staff-meal-norm-count"), t.NormCountLabel,
            @base.PerDayCount > 0 ? @base.PerDayCount.ToString(CultureInfo.InvariantCulture) : "", true, false, 2);
        TextBox amount = Ux.Input(Ux.Id("pos-staff-meal-norm-amount"), t.NormAmountLabel,
            @base.PerDayAmount > 0 ? @base.PerDayAmount.ToString(CultureInfo.InvariantCulture) : "", false, true, 10);
        ContentControl status = new() { IsTabStop = false, Focusable = false };
        // The button starts as null so the click lambda can capture the variable and disable its
        // own button once it is assigned.
        Button save = null!;
        save = Ux.Button(t.NormSave, Ux.Id("pos-staff-meal-norm-save"), async () =>
        {
            // The button stays disabled while the save is in flight, which blocks a second submit,
            // and is re-enabled whether the save succeeds or fails.
            save.IsEnabled = false;
            status.Content = null;
            StaffMealPolicy next = PosStaffMeal.ParseNorm(count.Text, amount.Text);
            CompResult r = await Ctl.SaveStaffMealPolicyAsync(locationId, next);
            save.IsEnabled = true;
            if (r.Ok)
            {
                // After a successful save the fields are rewritten from the parsed policy, so they
                // show what was stored; for example, a count parsed to 0 becomes an empty field.
                count.Text = next.PerDayCount > 0 ? next.PerDayCount.ToString(CultureInfo.InvariantCulture) : "";
                amount.Text = next.PerDayAmount > 0 ? next.PerDayAmount.ToString(CultureInfo.InvariantCulture) : "";
                status.Content = Ux.Caption(t.NormSaved);
                applied(next);
            }
            else
            {
                // A network failure shows the network message; any other failure shows the generic
                // error, with the detail in brackets when the detail is not empty.
                status.Content = Toned(Ux.Caption(
                    r.Outcome == CompOutcome.NeedsNetwork
                        ? t.NeedsNetwork
                        : r.Detail is { Length: > 0 } d ? t.NormSaveError + " (" + d + ")" : t.NormSaveError),
                    "Pos.DangerText");
            }
        }, kind: ButtonKind.Normal, safeAction: true);

        // Параметры переносятся внизу: окно кассы на панели не лезло поле суммы и статус
        WrapPanel grid = new();
        // Both fields get the same minimum width and margin so that they wrap as equal cells.
        foreach ((string caption, TextBox input) in new (string, TextBox)[] { (t.NormCountLabel, count), (t.NormAmountLabel, amount) })
        {
            input.MinWidth = 110;
            StackPanel labeled = Ux.Labeled(caption, input);
            labeled.Margin = new Thickness(0, 0, 12, 4);
            grid.Children.Add(labeled);
        }
        save.VerticalAlignment = VerticalAlignment.Bottom;
        save.Margin = new Thickness(0, 0, 0, 6);
        grid.Children.Add(save);
        StackPanel editor = Ux.Column(4, Ux.Text(t.NormTitle, "Garvora.Text.Body", null, true, true), grid, status);
        return Ux.Group("pos-staff-meal-norm", editor, null);
    }

    /// <summary>
    /// Builds the today panel from the day summary. The total line uses the summary's own count and
    /// amount, while the per-person rows are capped at 12. For example, 15 people give a total over
    /// all 15 but only the first 12 rows.
    /// </summary>
    private static Control TodayBlock(PosCompTexts t, IReadOnlyList<StaffMealEntry> day, string cur,
        Func<string, string?> nameOf)
    {
        StaffMealDaySummary summary = PosStaffMeal.DaySummary(day, t.GuestRow, nameOf);
        StackPanel body = Ux.Column(4, Ux.Section(t.TodayTitle));
        if (summary.Count == 0)
        {
            body.Children.Add(Ux.Caption(t.TodayEmpty));
        }
        else
        {
            body.Children.Add(Ux.Text(
                PosCompTexts.Fill(PosCompTexts.Fill(t.TodayTotal, "n", summary.Count.ToString(CultureInfo.CurrentCulture)),
                    "sum", Ux.Price(summary.Amount, cur)),
                "Garvora.Text.Body", null, false, true));
            foreach (StaffMealDayRow row in summary.ByStaff.Take(12))
            {
                body.Children.Add(Ux.Caption($"{row.Name} · {row.Count.ToString(CultureInfo.CurrentCulture)} · {Ux.Price(row.Amount, cur)}"));
            }
        }

        return Ux.Group("pos-staff-meal-today", body, null);
    }

    private static readonly TimeSpan FoliosTtl = TimeSpan.FromMinutes(1);

    private static readonly TimeSpan KitchenTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Keeps one ManagerAssistClient per session; the table does not keep a session alive, so its
    /// entry goes away together with the session.
    /// </summary>
    private static readonly ConditionalWeakTable<PosSession, ManagerAssistClient> AssistClients = new();

    private static readonly TimeSpan CreditTtl = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan PrintQueuePoll = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Maps a design key to the view names it may use; keys are compared ordinally, so case
    /// matters.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, IReadOnlyCollection<string>> DesignListViews =
        new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal)
        {
            ["ticketLines"] = ["list"]
        };

    private static readonly TimeSpan KitchenPausePoll = TimeSpan.FromMinutes(1);

    private static readonly TimeSpan LastCallerPoll = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Lists, for each choice key, the presentation styles it claims on Linux, for example
    /// orderType allows segments, split, sheet or pinned.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, IReadOnlyCollection<string>> LinuxChoiceClaim =
        new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal)
        {
            ["orderType"] = ["segments", "split", "sheet", "pinned"],
            ["serviceMode"] = ["segments", "split", "sheet"],
            ["table"] = ["segments", "sheet"],
            ["qtyMultiplier"] = ["button", "split"],
            ["stickyVariant"] = ["button", "split"]
        };

    private static readonly IReadOnlySet<string> FitKeep = new HashSet<string>(StringComparer.Ordinal) { "fastCheckout" };

    /// <summary>
    /// One shared client with an 8-second timeout serves every geo request.
    /// </summary>
    private static readonly HttpClient GeoHttp = new() { Timeout = TimeSpan.FromSeconds(8) };

    private static readonly LinuxWavPlayer ScanWav = new(null, null, null);

    /// <summary>
    /// Shared empty read-only dictionaries spare an allocation each time an empty value is needed.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoVariants = new Dictionary<string, string>();

    private static readonly IReadOnlyDictionary<string, double> EmptySeen = new Dictionary<string, double>();

    private static readonly TimeSpan QrProvidersTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Releasing a key removes its code from the held set; an event that maps to no stroke is
    /// ignored.
    /// </summary>
    private void OnKeypadKeyUp(object? sender, KeyEventArgs e)
    {
        if (StrokeOf(e) is { } stroke)
        {
            _keypadHeld.Remove(stroke.Code);
        }
    }

    /// <summary>
    /// Font size is clamped to at least 6, so a requested 4 renders at 6. Text is always centred
    /// and wrapped; mono switches to a monospace fallback chain.
    /// </summary>
    internal static TextBlock PaperText(string text, double size, bool bold, IBrush color, bool mono = false)
    {
        TextBlock block = new() { Text = text, FontSize = Math.Max(6, size) };
        block.FontWeight = bold ? FontWeight.Bold : FontWeight.Normal;
        block.Foreground = color;
        block.TextAlignment = TextAlignment.Center;
        block.TextWrapping = TextWrapping.Wrap;
        block.HorizontalAlignment = HorizontalAlignment.Center;
        block.FontFamily = mono
            ? new FontFamily("DejaVu Sans Mono, monospace")
            : new FontFamily("Arial, Liberation Sans, DejaVu Sans");
        return block;
    }

    /// <summary>
    /// Each dark module becomes a 1-by-40 bar at its index, and Stretch.Fill scales the group to
    /// the image box. Width is bc.Width × 0.33 × k capped at 300 (Width 100, k 4 gives 132), and
    /// height is 9 × k. Human-readable text, when given, is drawn underneath at hriMm × k in
    /// monospace.
    /// </summary>
    internal static Control PaperBarcode(LinearCode bc, string? hri, double k, double hriMm)
    {
        GeometryGroup bars = new();
        for (int x = 0; x < bc.Modules.Length; x++)
        {
            if (bc.Modules[x])
            {
                bars.Children.Add(new RectangleGeometry(new Rect(x, 0, 1, 40)));
            }
        }
        Image image = new()
        {
            Source = new DrawingImage { Drawing = new GeometryDrawing { Brush = Brushes.Black, Geometry = bars } },
            Stretch = Stretch.Fill,
            Height = 9 * k,
            MaxWidth = 300,
            Width = Math.Min(300, bc.Width * 0.33 * k),
            Margin = new Thickness(0, 0.4 * k, 0, 0)
        };
        StackPanel stack = new() { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(image);
        if (hri != null)
        {
            stack.Children.Add(PaperText(hri, hriMm * k, false, Brushes.Black, true));
        }
        return stack;
    }

    internal static Control PaperQr(QrMatrix q, double sizePx)
    {
        // Each dark cell becomes a unit square at (x, y), and Fill stretches the grid to a square
        // of sizePx.
        GeometryGroup dots = new();
        for (int y = 0; y < q.Size; y++)
        {
            for (int x = 0; x < q.Size; x++)
            {
                if (q[x, y])
                {
                    dots.Children.Add(new RectangleGeometry(new Rect(x, y, 1, 1)));
                }
            }
        }
        return new Image
        {
            Source = new DrawingImage { Drawing = new GeometryDrawing { Brush = Brushes.Black, Geometry = dots } },
            Width = sizePx,
            Height = sizePx,
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        };
    }

    internal static Control CheckChip(string label, bool on, string automationId, Action flip) =>
        Ux.Chip((on ? "☑ " : "☐ ") + label, on, automationId, flip);

    /// <summary>
    /// Fills placeholder a, then placeholder b in that result.
    /// </summary>
    internal static string FillTwo(string s, string a, string av, string b, string bv) =>
        PosLineStaffTexts.Fill(PosLineStaffTexts.Fill(s, a, av), b, bv);

    internal static string FormatCount(int n) => n.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Uses the screen's location, or the session's when the screen has none; a missing business
    /// type is passed on as is.
    /// </summary>
    private PosCommandContext WithPickupPoint(PosCommandContext c) =>
        c.With("parcel.pickupPoint",
            PosParcelHandover.IsPickupPoint((_ui.Location ?? Session.CurrentLocation)?.BusinessType));

    /// <summary>
    /// Only children still at the default margin get the 8-unit bottom gap; margins that were set
    /// explicitly are kept.
    /// </summary>
    internal static void DefaultChildMargins(Panel p)
    {
        foreach (Control child in p.Children)
        {
            if (child != null && child.Margin == default)
            {
                child.Margin = new Thickness(0, 0, 0, 8);
            }
        }
    }

    internal static void ShowBanner(ContentControl box, string text, BannerTone tone, string testId)
    {
        box.Content = Ux.Banner(text, tone, testId);
    }

    private PosCommandContext WithSchool(PosCommandContext c) =>
        c.With("school.education",
            PosSchoolPay.IsSchool((_ui.Location ?? Session.CurrentLocation)?.BusinessType));

    private TimeZoneInfo CurrentPointZone() => PointZone;

    private bool NeedsClockPin() => ClockPinRequired;

    private void PostRender()
    {
        // Posting defers QueueRender to a later pass of the UI thread instead of running it
        // inline, so it can be called from any thread.
        Dispatcher.UIThread.Post(QueueRender);
    }

    /// <summary>
    /// Adds two flags: whether the location's business is an appointment vertical, and whether an
    /// appointment visit is currently attached.
    /// </summary>
    private PosCommandContext WithAppointment(PosCommandContext c) =>
        c.With("appt.vertical",
                PosAppointmentCheckout.IsAppointmentVertical((_ui.Location ?? Session.CurrentLocation)?.BusinessType))
            .With("appt.visit", Ctl.AppointmentVisit != null);

    private string? CustomButtonLabel(string id)
    {
        // Returns null for ids that are not custom buttons, when no design is loaded, or when the
        // design has no action for the id.
        if (!PosCustomButtons.IsId(id))
        {
            return null;
        }
        if (DesignNow is not { } design)
        {
            return null;
        }
        return design.Actions.GetValueOrDefault(id)?.Label;
    }
}
