/*
 * Part of the order-taking screen that handles three jobs. It loads staff and the current
 * location's reservations for the appointment picker, and redraws the table before and after the
 * load. It runs a per-line discount dialog whose local state (type, value text, reason text) is
 * re-rendered by one local function after every change. It also reads the location's order-ready
 * board settings from storage. Each loader catches its expected failures and turns them into an
 * empty list, a failure flag, an empty board or null instead of throwing, but cancellation still
 * propagates.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Screens.OrderTaking.Settle;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Pos.Service.AdScreen;
using Garvora.Pos.Service.OrderReady;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>Экран приёма заказа.</summary>
public sealed partial class OrderTakingView : UserControl
{
    /// <summary>Сотрудники для выбора исполнителя записи; при ошибке — пустой список.</summary>
    private async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Garvora.Core.Models.EmployeeEntry>> PickAppointmentAssigneeAsync()
    {
        System.Collections.Generic.IReadOnlyList<Garvora.Core.Models.EmployeeEntry> list;
        // Any failure except cancellation yields an empty list, so callers never see a load error
        // from here; a cancelled token still ends the whole operation.
        try { list = await Session.Staff.EmployeesAsync(Session.Life); } catch (System.Exception e) when (!(e is System.OperationCanceledException)) { list = System.Array.Empty<Garvora.Core.Models.EmployeeEntry>(); }
        return list;
    }

    /// <summary>Тап по строке чека: скидка на блюдо.</summary>
    private async System.Threading.Tasks.Task OpenLineDiscountAsync(Garvora.Orders.Taking.TicketLine ln)
    {
        PosSaleTexts st = Session.SaleTexts;
        // The title shows "Item · Variant" when the line has a variant, or just the item name
        // otherwise.
        string lineTitle = ln.VariantName == null ? ln.ItemName : ln.ItemName + " · " + ln.VariantName;
        string lineId = ln.LineId;
        /// <summary>Текущая скидка строки из её настроек.</summary>
        JsonObject? existing = ((ln.Settings as JsonNode) as JsonObject)?["discount"] as JsonObject;

        /// <summary>Текущий тип скидки строки.</summary>
        string type = existing?["type"] is JsonValue tv && tv.TryGetValue<string>(out string? tstr) ? tstr : "pct";

        // Returns the stored number as invariant-culture text, so a saved 12.5 becomes "12.5"
        // regardless of locale, or "" when the key is missing or not numeric.
        string ExistingNumber(string k) => existing?[k] is JsonValue v && v.TryGetValue<double>(out double n) ? n.ToString(CultureInfo.InvariantCulture) : "";

        /// <summary>Ввод значения скидки строки (% или сумма).</summary>
        TextBox value = Garvora.Pos.App.Ui.Ux.Input(Garvora.Pos.App.Ui.Ux.Id("pos-line-discount-value"), st.DiscountValueLabel, ExistingNumber("value") ?? "");

        // The reason box always starts empty, even when the line already has a discount stored.
        TextBox reasonInput = Garvora.Pos.App.Ui.Ux.Input(Garvora.Pos.App.Ui.Ux.Id("pos-line-discount-reason"), st.DiscountReasonLabel, "");

        /// <summary>Символ валюты для кнопки «сумма».</summary>
        string sym = Ctl.Sym;

        /// <summary>Контейнер для кнопок типа скидки.</summary>
        ContentControl typeRow = new();

        /// <summary>Контейнер для пресетов процентов и причин.</summary>
        ContentControl presetRow = new();

        /// <summary>Предпросмотр размера скидки в выбранной валюте.</summary>
        TextBlock preview = Garvora.Pos.App.Ui.Ux.Text("", "Money", bold: true);

        /// <summary>Баннер о превышении лимита скидки.</summary>
        ContentControl overLimit = new();

        // With no check there is no currency to price the discount in, so the dialog is not
        // shown.
        Garvora.Pos.App.Screens.OrderTaking.Settle.PayCheck check = Settle.Display();
        // The check is read before the dialog is built because the preview needs its primary
        // currency.
        if (check == null)
        {
            return;
        }

        // The line's gross total is the base for both the preview amount and the approval check
        // against role permissions.
        double gross = ln.GrossTotal;
        string cur = check.PrimaryCurrency;
        RolePermissions perm = M.Perm;
        ContentControl reasonRow = new();
        // Outside clicks cannot close the dialog, so it ends only through apply or the secondary
        // "clear discount" button (or however the dialog helper otherwise closes it).
        GarvoraDialog dlg = new() { Title = st.LineItemDetailTitle(lineTitle), PrimaryLabel = st.DiscountApply, ShowSecondary = true, SecondaryLabel = st.ClearDiscount, AllowOutsideClose = false };
        // Rebuilds the percent preset chips. A chip shows as selected when the trimmed value text
        // equals its number; tapping it writes that number into the value box and re-renders.
        void PctPresets()
        {
            WrapPanel p = new();
            foreach (int pr in PosCheckDiscount.Presets)
            {
                string label = pr.ToString(System.Globalization.CultureInfo.InvariantCulture);
                ToggleButton chip = Garvora.Pos.App.Ui.Ux.Chip(label + "%", (value.Text ?? "").Trim() == label, Garvora.Pos.App.Ui.Ux.Id("pos-line-discount-preset-" + pr), () => { value.Text = label; Modal(); }); chip.Margin = new Avalonia.Thickness(0, 0, 6, 6);
                p.Children.Add(chip);
            }
            presetRow.Content = p;
        }

        /// <summary>Черновик правила скидки из текущего ввода.</summary>
        PosCheckDiscountRule? RuleNow() => PosCheckDiscount.Draft(type, value.Text, reasonInput.Text, st.ReasonLabels);

        /// <summary>Перерисовать контент диалога из текущего состояния переменных.</summary>
        void Modal()
        {
            // Every call rebuilds the type chips, presets, preview, warning and reason chips from
            // the current locals, so any state change only needs to set a variable and call this
            // again.
            WrapPanel typeChips = new();
            typeChips.Children.Add(Garvora.Pos.App.Ui.Ux.Chip(st.DiscountPercent + " %", type == "pct", Garvora.Pos.App.Ui.Ux.Id("pos-line-discount-type-pct"), () => { type = "pct"; Modal(); }));
            typeChips.Children.Add(Garvora.Pos.App.Ui.Ux.Chip(st.DiscountAmount + " " + sym, type == "amount", Garvora.Pos.App.Ui.Ux.Id("pos-line-discount-type-amount"), () => { type = "amount"; Modal(); }));
            typeRow.Content = typeChips;
            if (type == "pct")
            {
                PctPresets();
            }
            else
            {
                presetRow.Content = null;
            }

            // A null rule (input that does not form a valid draft) blanks the preview, drops the
            // warning and disables the apply button.
            PosCheckDiscountRule? rule = RuleNow();
            preview.Text = rule == null ? "" : "−" + Garvora.Pos.App.Ui.Ux.Price(PosLineMore.Damage(rule, gross), cur);
            // The warning depends on this rule and the line gross against the role's permissions.
            // {max} is filled from the role's maximum percent.
            overLimit.Content = rule != null && PosLineMore.NeedsApproval(perm, rule, gross) ? Garvora.Pos.App.Ui.Ux.Banner(st.DiscountOverLimit.Replace("{max}", OrderTakingView.PosMenuPeriodLabel(perm.MaxDiscountPercent), System.StringComparison.Ordinal), Garvora.Pos.App.Ui.BannerTone.Warning, Garvora.Pos.App.Ui.Ux.Id("pos-line-discount-over-limit")) : null;
            WrapPanel reasons = new();
            foreach ((string code, string _) in PosCheckDiscount.ReasonCodes)
            {
                string label = st.ReasonLabel(code);
                // Tapping the selected reason clears the text, and tapping any other reason
                // replaces it, so at most one preset reason is chosen at a time.
                ToggleButton chip = Garvora.Pos.App.Ui.Ux.Chip(label, (reasonInput.Text ?? "").Trim() == label, Garvora.Pos.App.Ui.Ux.Id("pos-line-discount-reason-" + code), () => { reasonInput.Text = (reasonInput.Text ?? "").Trim() == label ? "" : label; Modal(); }); chip.Margin = new Avalonia.Thickness(0, 0, 6, 6);
                reasons.Children.Add(chip);
            }
            reasonRow.Content = reasons;
            if (dlg != null)
            {
                dlg.IsPrimaryEnabled = rule != null;
            }
        }
        // Typing in either box re-runs the render, so the preview, warning and button state follow
        // each keystroke.
        reasonInput.TextChanged += (a_, e_) => Modal();
        value.TextChanged += (a_, e_) => Modal();
        // The first render runs before the content is attached, so the dialog opens with chips and
        // the preview already filled.
        Modal();
        dlg.Content = new StackPanel { Children = { value, typeRow, presetRow, preview, overLimit, reasonInput, reasonRow } };
        bool confirmed = await GarvoraDialogs.ShowAsync(this, dlg.TestId("pos-line-discount-modal"));
        if (confirmed)
        {
            // The rule is drafted again from the final inputs. If it no longer forms a rule, apply
            // clears the discount instead.
            PosCheckDiscountRule? rule = RuleNow();
            if (rule != null)
            {
                // Not awaited: the dialog handler returns while the controller saves the discount.
                _ = Ctl.SetLineDiscountAsync(lineId, rule);
            }
            else
            {
                _ = Ctl.ClearLineDiscountAsync(lineId);
            }
        }
        else if (dlg.SecondaryPressed)
        {
            // The secondary button closes the dialog unconfirmed, so this branch is what turns it
            // into a discount removal.
            _ = Ctl.ClearLineDiscountAsync(lineId);
        }
    }

    /// <summary>Сотрудники и записи текущей точки для выбора записи; ошибка чтения записей отмечается в состоянии.</summary>
    private async System.Threading.Tasks.Task LoadAppointmentPickerDataAsync()
    {
        // Resetting the list and flag, then rendering, shows the picker with no data before either
        // request runs.
        _appointmentPickerFailed = false;
        _appointmentPickerList = null;
        RenderTable();
        // This call never throws except on cancellation, so the reservation read below always runs
        // after it.
        _appointmentPickerStaff = await PickAppointmentAssigneeAsync();
        try
        {
            Garvora.Sync.CopyRead<System.Collections.Generic.IReadOnlyList<Garvora.Orders.Hall.Reservation>> r = await new Garvora.Pos.Data.ReservationsRepository(Session.Storage, Session.Auth.Sessions).ReadReservationsAsync(_ui.Location!.Id, Session.Life);
            if (r.Value == null)
            {
                // A read with no value is turned into an exception so that it takes the same
                // log-and-flag path as a thrown error.
                throw r.Error ?? new System.InvalidOperationException("reservations unavailable");
            }

            _appointmentPickerList = r.Value;
        }
        catch (System.Exception e) when (!(e is System.OperationCanceledException))
        {
            Garvora.Core.Support.CoreLogExtensions.Warn(Session.Log, "appointment-picker", "записи точки", e);
            // The flag lets the next render tell a failed read apart from a list that has not
            // loaded yet, since the list stays null in both cases.
            _appointmentPickerFailed = true;
        }

        // This second render runs after both success and a caught failure, but not after
        // cancellation.
        RenderTable();
    }

    /// <summary>Табло готовности заказов точки: нет настроек — пустое табло, ошибка загрузки — null.</summary>
    private async System.Threading.Tasks.Task<Garvora.Pos.Service.OrderReady.PosQueueBoard?> LoadOrderReadyBoardAsync(string locationId)
    {
        try
        {
            string? me = await Session.Auth.Sessions.CurrentOwnerIdAsync(Session.Life);
            if (string.IsNullOrEmpty(me))
            {
                // With no current owner there is no settings key to read, so the result is the
                // same null as a load error.
                return null;
            }

            // The settings key is built from the owner id and the location id, inside the brand's
            // data bucket.
            string json = await Session.Storage.DownloadTextAsync(Session.Auth.Sessions.Brand.DataBucket, Garvora.Pos.Host.TakingLocationSettings.KeyOf(me, locationId), Session.Life);
            return global::Garvora.Pos.Service.OrderReady.PosOrderReady.BoardOf(json);
        }
        catch (Garvora.Core.Support.GarvoraCoreException e) when (e.Kind == Garvora.Core.Support.CoreErrorKind.NotFound)
        {
            // A missing settings object is not an error: it yields a board with both flags false.
            return new global::Garvora.Pos.Service.OrderReady.PosQueueBoard(false, false);
        }
        catch (System.Exception e) when (e is System.OperationCanceledException or System.IO.IOException or System.Net.Http.HttpRequestException or Garvora.Core.Support.GarvoraCoreException or System.InvalidOperationException)
        {
            return null;
        }
    }
}
