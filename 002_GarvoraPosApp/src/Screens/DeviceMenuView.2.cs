/*
 * Rebuilds one column of menu buttons and device preference controls from the shell's current
 * session and models each time Render runs. While the sheet is in the visual tree it listens for
 * shift and operator changes and queues a re-render on the UI thread. Menu buttons close the sheet
 * before running their action. Layout, mode and category toggles write the device prefs, tell the
 * shell, and re-render. The appearance pickers save the UI preferences, apply the theme at once,
 * and refresh the window only when the language changed.
 */
using Garvora.Pos.App;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Pos.Money;
using Garvora.UI;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;
using Garvora.UI.Strings;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Sheet «Прочее» — station actions, admin panel, account tools and device preferences.
/// </summary>
public sealed class DeviceMenuView : UserControl, IPosSheet
{
    /// <summary>
    /// Supplies the session, models, window and navigation; the sheet also closes itself through
    /// it.
    /// </summary>
    private readonly PosShell _shell;
    /// <summary>
    /// The one column that Render clears and refills; the constructor frames it once as the sheet
    /// content.
    /// </summary>
    private readonly StackPanel _col = new();

    public DeviceMenuView(PosShell shell)
    {
        _shell = shell;
        Content = PosSheet.Frame(PosAppStrings.AppAppTitle, _col, () => Close(), showClose: true);
        // Subscribing on Loaded and unsubscribing on Unloaded ties the handlers to the sheet's
        // time on screen, and the first Render happens here rather than in the constructor.
        Loaded += (_, _) =>
        {
            // Shift/cashier change while the sheet is open (e.g. after sending an order)
            // — rebuild so «Открыть смену / Закрыть смену» is right.
            shell.Models.Shift.State.Changed += OnChanged;
            shell.Session.Operator.Changed += OnChanged;
            Render();
        };
        Unloaded += (_, _) =>
        {
            // Detaching here stops a closed sheet from still being rebuilt by later shift or
            // operator changes.
            shell.Models.Shift.State.Changed -= OnChanged;
            shell.Session.Operator.Changed -= OnChanged;
        };
    }

    /// <summary>
    /// Generic so one handler fits both Changed events whatever their payload; Post queues Render
    /// onto the UI thread, which owns the controls, whichever thread raised the event.
    /// </summary>
    private void OnChanged<T>(T _) => Dispatcher.UIThread.Post(Render);

    private void Close() => _shell.Close(this);

    /// <summary>
    /// Every menu entry closes this sheet first and only then runs its action, so whatever the
    /// action opens appears after the sheet is gone; entries stretch full width with left-aligned
    /// text and 8 px below.
    /// </summary>
    private Button Item(string label, string? testId, Action run, ButtonKind kind = ButtonKind.Normal)
    {
        var b = Ux.Button(label, testId, () =>
        {
            Close();
            run();
        }, kind, wide: true);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        return b;
    }

    private void Render()
    {
        var s = _shell.Session;
        var models = _shell.Models;
        // Each call rebuilds every child from scratch, so labels, visibility and selected segments
        // always match the state at the moment of rendering.
        _col.Children.Clear();

        // «Новый заказ» — the waiter's most frequent action — first;
        // hidden on the give-away desk.
        var taking = _shell.Taking;
        // With no order-taking model there is no «Новый заказ» entry at all.
        if (taking is not null)
        {
            _col.Children.Add(Item(PosAppStrings.PosNewOrder, null, taking.NewTicket,
                kind: ButtonKind.Primary));
        }

        // Касса — shift management (open/close shifts, withdraw cash).
        var shiftOpen = models.Shift.State.Value.HasOpenShift;
        // The label carries a status chip, e.g. "<shift management> · <opened>" while a shift is
        // open.
        _col.Children.Add(Item(
            $"{PosAppStrings.PosShiftManagement} · {(shiftOpen ? PosAppStrings.PosShiftOpenedAt : PosAppStrings.PosShiftClosedChip)}",
            Ux.Id("open-cash-shift"),
            () => _shell.OpenCashShift(withdrawal: false)));
        _col.Children.Add(Item(PosAppStrings.PosReceiptsHistory, Ux.Id("open-receipts"),
            _shell.OpenReceipts));
        _col.Children.Add(Item($"🛍 {PosAppStrings.PosOnlineOrders}", Ux.Id("open-online-orders"),
            () => _shell.OpenOnlineOrders(true)));
        _col.Children.Add(Item(PosAppStrings.StoredValueDebtRepayAction, Ux.Id("open-debt-repay"),
            () => models.Standalone.OpenDebtRepayAsync()));
        _col.Children.Add(Item("🎁 " + PosAppStrings.StoredValueGcSellAction, Ux.Id("open-gc-sale"),
            () => models.Standalone.OpenGiftCardSaleAsync()));

        // Admin zone — hall editor. Hidden for the cashier.
        if (s.CanHallAdmin)
        {
            _col.Children.Add(
                Item($"🗺 {PosAppStrings.PosHallPanelTitle}", Ux.Id("open-hall-panel"), _shell.OpenHall));
        }

        // Cashier identity — chip label, or "switch to registered" when anonymous; and a
        // reset to force re-auth.
        var pinOp = s.Operator.Value.Operator;
        // Shows the current operator's name when one is set, otherwise the prompt to switch to a
        // registered one.
        _col.Children.Add(Item(
            pinOp is not null ? PosAppStrings.PosOperatorChipLabel(pinOp.Name) : PosAppStrings.PosPinSwitchTitle,
            Ux.Id("switch-operator"), models.Operator.OpenSwitch));
        // Reset is offered only when there is an operator to reset.
        if (pinOp is not null)
        {
            _col.Children.Add(Item(PosAppStrings.PosOperatorReset, null, models.Operator.Reset));
        }

        // The autonomy entry appears only when the session has an autonomy station.
        if (s.Autonomy.Station is not null)
        {
            _col.Children.Add(Item(PosAppStrings.AutonomyMenuEntry, Ux.Id("open-autonomy"),
                _shell.OpenAutonomy));
        }

        // ---- Device preferences (PosPrefs + bridge). ----
        var prefs = s.Prefs;
        _col.Children.Add(Ux.Section(PosAppStrings.PosViewLabel));
        // Each tuple is (label, is selected, action); the action goes through SetView so the sheet
        // redraws with the new selection.
        _col.Children.Add(Ux.Segmented(Ux.Id("pos-view-toggle"), PosAppStrings.PosViewLabel,
            (PosAppStrings.PosViewList, prefs.Layout == PosLayout.List, () => SetView(() => prefs.Layout = PosLayout.List)),
            (PosAppStrings.PosViewTiles, prefs.Layout == PosLayout.Tiles, () => SetView(() => prefs.Layout = PosLayout.Tiles))));
        _col.Children.Add(Ux.Section(PosAppStrings.PosModeLabel));
        _col.Children.Add(Ux.Segmented(Ux.Id("pos-mode-toggle"), PosAppStrings.PosModeLabel,
            (PosAppStrings.PosModeTable, prefs.ServiceMode == PosServiceMode.Table, () => SetView(() => prefs.ServiceMode = PosServiceMode.Table)),
            (PosAppStrings.PosModeCounter, prefs.ServiceMode == PosServiceMode.Counter, () => SetView(() => prefs.ServiceMode = PosServiceMode.Counter))));
        _col.Children.Add(Ux.Section(PosAppStrings.PosCategoryNavLabel));
        // Strip counts as selected for any value other than Drill, so exactly one segment is
        // highlighted.
        _col.Children.Add(Ux.Segmented(Ux.Id("pos-category-nav-toggle"), PosAppStrings.PosCategoryNavLabel,
            (PosAppStrings.PosCategoryNavStrip, prefs.CategoryNav != PosCategoryNavMode.Drill, () => SetView(() => prefs.CategoryNav = PosCategoryNavMode.Strip)),
            (PosAppStrings.PosCategoryNavDrill, prefs.CategoryNav == PosCategoryNavMode.Drill, () => SetView(() => prefs.CategoryNav = PosCategoryNavMode.Drill))));
        _col.Children.Add(Ux.Section(PosAppStrings.AppBridgeSection));
        // A fresh bridge settings control is created on every render.
        _col.Children.Add(new BridgeSettingsView(s.Bridge));

        // Appearance — same control as the login screen.
        _col.Children.Add(Appearance());

        // Built directly rather than through Item: danger styling, left aligned, and 16 px above
        // to set it apart; the sheet closes before sign-out starts, and the returned task is not
        // awaited.
        var signOut = Ux.Button(PosAppStrings.AppSignOut, null,
            () => { Close(); _shell.Window.SignOutAsync(); }, ButtonKind.Danger, wide: true);
        signOut.HorizontalAlignment = HorizontalAlignment.Left;
        signOut.Margin = new Avalonia.Thickness(0, 16, 0, 8);
        _col.Children.Add(signOut);

        var who = s.Me.Value;
        // With no signed-in user the line is skipped; the role is appended only when not blank,
        // giving "Name · Role" or just "Name".
        if (who is not null)
        {
            _col.Children.Add(Ux.Muted($"{who.Name}" + (string.IsNullOrWhiteSpace(who.Role) ? "" : $" · {who.Role}")));
        }
        _col.Children.Add(Ux.Caption($"{PosWindow.AppTitle} {Program.Version}"));
    }

    /// <summary>
    /// Order matters: the pref is written, the shell is told so other screens update, then Render
    /// shows the new selection here.
    /// </summary>
    private void SetView(Action apply)
    {
        apply();
        _shell.NotifyViewSettingsChanged();
        Render();
    }

    // ---- Appearance (theme · size · language) — same pickers as the login screen. ----
    private Control Appearance()
    {
        UiPreferencesStore store = _shell.Window.UiPreferences;
        // Stored preferences are read once to set the pickers' initial selections.
        UiPreferences cur = store.Load();
        ComboBox theme = Combo(new[] { UiStrings.ThemeSystem, UiStrings.ThemeLight, UiStrings.ThemeDark }, (int)cur.Theme);
        ComboBox size = Combo(new[] { UiStrings.SizeNormal, UiStrings.SizeLarger }, (int)cur.Density);
        var lang = new ComboBox { MinWidth = 260, Margin = new Avalonia.Thickness(0, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Left };
        // Index 0 is "system" with a null tag, meaning no language override; real languages follow
        // at index + 1.
        lang.Items.Add(new ComboBoxItem { Content = UiStrings.LanguageSystem, Tag = (string?)null });
        foreach (GarvoraLanguageInfo l in GarvoraLanguages.All)
        {
            lang.Items.Add(new ComboBoxItem { Content = l.Name, Tag = l.Code });
        }
        string? code = cur.Language;
        // FindIndex returns -1 for an unknown code, and +1 turns that into 0, the system entry; a
        // code matching the third language (index 2) selects item 3.
        lang.SelectedIndex = code is null
            ? 0
            : Array.FindIndex(GarvoraLanguages.All, l => l.Code == code) + 1;

        void Save()
        {
            // Any picker change saves all three values together.
            string? chosen = (lang.SelectedItem as ComboBoxItem)?.Tag as string;
            // Math.Max guards against SelectedIndex being -1 when nothing is selected, falling
            // back to the first enum value.
            var p = new UiPreferences(
                (ThemeChoice)Math.Max(0, theme.SelectedIndex),
                (UiDensity)Math.Max(0, size.SelectedIndex),
                chosen);
            // Compared against the stored value before Save overwrites it; after saving, the two
            // would always match.
            bool langChanged = chosen != store.Load().Language;
            store.Save(p);
            GarvoraTheme.Apply(p);
            if (langChanged)
            {
                GarvoraLanguage.SetOverride(p.Language);
                // The language override alone does not redraw existing screens, so the window is
                // asked to show the current screen again; the task is not awaited.
                _shell.Window.ShowCurrentAsync();
            }
        }

        // Handlers are attached after the initial selections are set, so setting them up does not
        // trigger a Save.
        theme.SelectionChanged += (_, _) => Save();
        size.SelectionChanged += (_, _) => Save();
        lang.SelectionChanged += (_, _) => Save();

        return Ux.Column(4,
            Ux.Section(UiStrings.ThemeTitle), theme,
            Ux.Section(UiStrings.SizeTitle), size,
            Ux.Section(UiStrings.LanguageTitle), lang,
            Ux.Caption(UiStrings.LanguageHint));
    }

    private static ComboBox Combo(string[] items, int selected)
    {
        var cb = new ComboBox { MinWidth = 260, Margin = new Avalonia.Thickness(0, 0, 0, 10), HorizontalAlignment = HorizontalAlignment.Left };
        foreach (string i in items)
        {
            cb.Items.Add(i);
        }
        // Clamps a stored enum value outside the list into range, e.g. 5 with two items selects
        // index 1.
        cb.SelectedIndex = Math.Clamp(selected, 0, items.Length - 1);
        return cb;
    }
}
