/*
 * Resolves which commands each zone of the order-taking screen shows and paints their buttons from
 * the venue's design, and hosts the comp, staff-meal and equal-split command handlers. CommandsIn
 * starts from the screen with the handlers' on/off flags folded in, then lets the design reorder
 * the ids and fills in states for ids that no zone supplied. FaceOf builds a face from the design,
 * and ApplyFace turns that face and a command state into button content, sizes and accessibility
 * text. Each handler is a PosCommandHandler built from delegates for facts, labels, running and,
 * for comps, hints. Running a command closes the ticket sheet and then starts its async flow
 * without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Host;
using Garvora.Pos.Icons;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

// The Order-Taking screen, code-only. Everything it does is an already-tested command
// or view model — this file is the *host* that paints and dispatches. Split into
// `partial class` files so no one has to scroll 3000 lines.
public sealed partial class OrderTakingView : UserControl
{
    // The commands of one zone, in the order the venue's design puts them; without a
    // design the screen's own order stands.
    private IReadOnlyList<PosCommandState> CommandsIn(string zone, PosCommandContext ctx)
    {
        var scr = FlaggedScr(ctx);
        IReadOnlyList<PosCommandState> list = PosScreenCommands.Zone(scr, zone, ctx);
        PosDesignHostState? design = DesignNow;
        if (design is null) return list;
        // Holds every state seen while the design walks the zones; TryAdd keeps the first state
        // found for an id.
        Dictionary<string, PosCommandState> states = new(StringComparer.Ordinal);
        // The callback reuses the already built list for the requested zone and computes other
        // zones fresh, recording their states along the way.
        IReadOnlyList<string> order = design.Zone(zone, z =>
        {
            IReadOnlyList<PosCommandState> inZone = z == zone ? list : PosScreenCommands.Zone(scr, z, ctx);
            foreach (PosCommandState s in inZone) states.TryAdd(s.Id, s);
            return [.. inZone.Select(c => c.Id)];
        }, PadGrid);
        // Each id resolves in order: a state gathered from a zone, then a design custom action
        // with its Enabled flag and no badge, then the screen's own state, and finally a disabled
        // command with no badge.
        return [.. order.Select(id =>
        {
            PosCommandState? state = states.GetValueOrDefault(id);
            if (state is not null) return state;
            if (design.Actions.TryGetValue(id, out var action))
                return new PosCommandState(id, action.Enabled, 0);
            return PosScreenCommands.State(id, ctx) ?? new PosCommandState(id, false, 0);
        })];
    }

    // The screen with the handlers' "<id>.on" facts: a command switched on joins the ticket menu
    // unless a zone holds it, one switched off leaves every zone. Only ids a handler names join.
    private PosScreenView FlaggedScr(PosCommandContext ctx) => ctx.OnFlags()
        .Where(f => !f.On || HandlerLabel(f.Id) is not null)
        .Aggregate(Scr, (s, f) => s.With(f.Id + ".on", f.On));

    /// <summary>
    /// Null when the screen has no pad, so the design gets no grid size to fit.
    /// </summary>
    private (int Cols, int Rows)? PadGrid => Scr.Pad is { } pad ? (pad.Cols, pad.Rows) : null;

    /// <summary>
    /// Built from the functionPad ids of Scr, without the handler flags that CommandsIn applies.
    /// </summary>
    private PosDesignPadSplit? PadSplit(PosCommandContext ctx)
    {
        PosDesignHostState? design = DesignNow;
        if (design is null) return null;
        return design.PadSplit([.. PosScreenCommands.Zone(Scr, "functionPad", ctx).Select(c => c.Id)], PadGrid);
    }

    /// <summary>
    /// Touch mode, screen density, size class and the large-theme flag, which the design's look
    /// uses to compute face metrics.
    /// </summary>
    private PosLookInput LookInput => new(
        _shell.Window.AppTheme.Touch, Session.ScreenDipPerMm, Session.ScreenSize.Class, _shell.Window.AppTheme.Large);

    private PosCommandFace? FaceOf(string id, string zone)
    {
        PosDesignHostState? design = DesignNow;
        if (design is null) return null;
        // Custom buttons take their face from their design action and get no face when the action
        // is missing.
        if (PosCustomButtons.IsId(id))
            return design.Actions.TryGetValue(id, out var action)
                ? PosCustomButtonActions.Face(design.Design, action, zone, LookInput)
                : null;
        // Item2 is the label with its leading glyph split off, so the face gets bare text.
        string label = PosDesignHost.SplitGlyph(CommandLabel(id)).Item2;
        return PosCommandLook.Face(design.Design, id, zone, label, LookInput, null, null);
    }

    /// <summary>
    /// Null when the face names no icon or the name does not parse.
    /// </summary>
    private static PosIconName? FaceIcon(PosCommandFace f)
        => f.Icon is { } name && PosIcons.TryParse(name, out PosIconName icon) ? icon : null;

    private void ApplyFace(Button b, PosCommandState c, PosCommandFace f)
    {
        string label = CommandLabel(c.Id);
        string? glyph;
        string text;
        // Custom buttons keep their whole label as text; built-in labels are split into glyph and
        // text.
        if (!PosCustomButtons.IsId(c.Id))
            (glyph, text) = PosDesignHost.SplitGlyph(label);
        else
        {
            text = label;
            glyph = null;
        }
        // The button is rebuilt only when PosDesignHost.Changed reports a difference for this face
        // and text.
        if (!PosDesignHost.Changed(f, text)) return;

        // A badge of 3 gives " · 3"; zero or a negative badge adds nothing.
        string badge = c.Badge > 0 ? $" · {c.Badge}" : "";
        PosCommandMetrics m = f.Metrics;
        PosIconName? icon = FaceIcon(f);
        TextBlock caption = new() { Text = f.Label + badge, VerticalAlignment = VerticalAlignment.Center };
        if (!m.ShowLabel)
        {
            if (icon is { } iconOnly)
            {
                // Sized from the button height: 50 gives round(18) = 18, while 30 gives
                // round(10.8) = 11, which the floor lifts to 12.
                caption.FontSize = Math.Max(12, Math.Round(m.Height * 0.36));
                Viewbox glyphBox = PosActionIcon.Glyph(iconOnly, caption);
                glyphBox.Margin = new Avalonia.Thickness(0);
                glyphBox.HorizontalAlignment = HorizontalAlignment.Center;
                // The hidden caption sits in the same grid as the glyph.
                caption.IsVisible = false;       // still there for the screen reader
                b.Content = new Grid { Children = { caption, glyphBox } };
            }
            else
            {
                // Without an icon the short form is the glyph or the first two label characters,
                // so "Split" becomes "Sp" plus the badge.
                b.Content = new TextBlock
                {
                    Text = (glyph ?? f.Label.Substring(0, Math.Min(2, f.Label.Length))) + badge,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }
            // Short and icon-only content is centred with no padding, so nothing is clipped.
            b.Padding = new Avalonia.Thickness(0);
            b.HorizontalContentAlignment = HorizontalAlignment.Center;
        }
        else if (icon is { } iconWithLabel)
            b.Content = PosActionIcon.Row(iconWithLabel, caption);
        else
            b.Content = (glyph is null ? "" : glyph + " ") + f.Label + badge;

        // Metrics apply only when m.Today is false; otherwise the button keeps its existing
        // sizing.
        if (!m.Today)
        {
            b.MinHeight = m.Height;
            b.MinWidth = m.MinWidth;
            // A set Width makes the button a square of that side.
            if (m.Width is { } side)
            {
                b.Width = side;
                b.Height = side;
            }
            if (m.PaddingX > 0)
                b.Padding = new Avalonia.Thickness(m.PaddingX, 4, m.PaddingX, 4);
            // Scales only when the factor differs from 1 by more than 0.001 and the body size
            // resource is a double: 14 × 1.2 = 16.8 rounds to 17.
            if (Math.Abs(m.FontScale - 1) > 0.001
                && this.TryFindResource("Pos.FontSize.Body", out object? body) && body is double size)
                b.FontSize = Math.Round(size * m.FontScale);
        }

        // The spoken name carries the badge, and when the face has a tooltip the tip shows this
        // same text rather than f.Tooltip.
        string spoken = f.AccessibleName + badge;
        AutomationProperties.SetName(b, spoken);
        if (f.Tooltip is not null) ToolTip.SetTip(b, spoken);
        // A non-empty item status is what Faced later reads as a sign that a face was applied.
        AutomationProperties.SetItemStatus(b, PosDesignHost.ItemStatus(f, icon.HasValue, text));
    }

    private void FaceRow(Control el, PosCommandState c, string zone)
    {
        // Accepts a bare Button or a Border wrapping one; anything else, or a missing face, is
        // left untouched.
        if ((el as Button ?? (el as Border)?.Child as Button) is { } button && FaceOf(c.Id, zone) is { } face)
            ApplyFace(button, c, face);
    }

    private static bool Faced(Control el)
        => (el as Button ?? (el as Border)?.Child as Button) is { } button
           && !string.IsNullOrEmpty(AutomationProperties.GetItemStatus(button));

    private void ApplySheetFace(string id, Button b, string zone)
    {
        PosCommandFace? face = FaceOf(id, zone);
        if (face is null) return;
        // Takes the state from a fresh command context and falls back to enabled with no badge.
        ApplyFace(b, PosScreenCommands.State(id, CommandContext()) ?? new PosCommandState(id, true, 0), face);
    }

    private PosCompTexts CompTexts => PosCompTexts.ForLocale(Session.Locale);

    private PosCommandHandler CompCommands()
    {
        return new PosCommandHandler(CompFacts, CompLabel, CompRun, CompHint);
    }

    private PosCommandContext CompFacts(PosCommandContext c)
    {
        // Sets comp.screen before PosCompCommands adds its facts for the selected line.
        return PosCompCommands.WithFacts(c.With("comp.screen", true), _ui, SelectedLine());
    }

    private string? CompLabel(string id)
    {
        // Labels only the two comp ids and returns null for any other.
        return id switch
        {
            "compItem" => "🆓 " + CompTexts.Comp,
            "staffMealOrder" => "🍱 " + CompTexts.StaffMeal,
            _ => null,
        };
    }

    /// <summary>
    /// Turns the reason a comp command is off into a localized hint; null when it is not off or the
    /// id is not a comp id.
    /// </summary>
    private string? CompHint(string id) => id is "compItem" or "staffMealOrder"
        ? PosCompCommands.WhyOff(id, CommandContext()) switch
        {
            PosCompCommands.Why.NoLine => CompTexts.CompPickLine,
            PosCompCommands.Why.NeedsNetwork => CompTexts.NeedsNetwork,
            PosCompCommands.Why.Paid => CompTexts.BlockedPaid,
            PosCompCommands.Why.Delivery => CompTexts.BlockedDelivery,
            PosCompCommands.Why.Unsent => CompTexts.UnsentFirst,
            _ => null,
        }
        : null;

    private bool CompRun(string id)
    {
        // Returning true marks the id as handled; the async flow runs unawaited after the ticket
        // sheet closes.
        switch (id)
        {
            case "compItem":
                CloseTicketSheet();
                _ = CompItemAsync();
                return true;
            case "staffMealOrder":
                CloseTicketSheet();
                _ = StaffMealAsync();
                return true;
            default:
                return false;
        }
    }

    // The comp dialog on the selected line: a reason, then the change goes out at once.
    private async Task CompItemAsync()
    {
        PosCompTexts t = CompTexts;
        PosSaleTexts st = SaleTexts;
        TicketLine? line = SelectedLine();
        // Stops with a prompt when no line is selected or the line cannot be comped.
        if (line is null || !PosLineComp.Eligible(line))
        {
            Session.ShowFlash(t.CompPickLine);           // nothing is picked
            return;
        }
        bool attached = PosLineComp.IsComped(line);
        string defaultReason = st.ReasonLabel("reasonComplimentary");
        // An already comped line prefills its stored reason, or empty when it has none; a new comp
        // prefills the complimentary label.
        string value = attached ? line.LineDiscount?["reason"]?.GetValue<string>() ?? "" : defaultReason;
        bool removed = false;
        GarvoraDialog? dlg = null;
        // Fills the name and sum placeholders; the sum is the comp's damage formatted in the order
        // currency.
        TextBlock hint = Ux.Caption(PosCompTexts.Fill(PosCompTexts.Fill(
            t.CompConfirm, "name", line.Name), "sum",
            Ux.Price(PosLineComp.Damage(line), _ui.Currency)));
        hint.TextWrapping = TextWrapping.Wrap;
        TextBox reason = Ux.Input(Ux.Id("pos-comp-item-reason"),
            t.CompReason, value, false, false, 120);
        ContentControl chips = new() { IsTabStop = false, Focusable = false };
        // A new chip picker is built on each change so the chips follow the current text.
        CompReasonChips ChipPicker() => new(reason, st.ReasonLabels);
        ChipPicker().UpdateReasons(chips);
        reason.TextChanged += (_, _) =>
        {
            // Editing the reason enables the primary button again if it was disabled.
            if (dlg?.IsPrimaryEnabled == false) dlg.IsPrimaryEnabled = true;
            ChipPicker().UpdateReasons(chips);
        };

        RolePermissions perm = Session.Operator!.Value.Permissions;
        StackPanel fields = Ux.Column(8,
            hint,
            Ux.Labeled(t.CompReason, chips),
            reason);
        // Warns up front when this operator's permissions need approval, showing the maximum
        // discount percent.
        if (PosLineComp.NeedsApproval(perm))
            fields.Children.Add(Ux.Banner(
                st.DiscountOverLimit.Replace("{max}",
                    PosMenuPeriodLabel(perm.MaxDiscountPercent), StringComparison.Ordinal),
                BannerTone.Warning, Ux.Id("pos-comp-item-over-limit")));
        if (attached)
        {
            // Removing sets the flag and closes the dialog as Primary, so confirmed is true and
            // the removal branch runs.
            Button remove = Ux.Button("✕ " + t.CompRemove, Ux.Id("pos-comp-item-remove"),
                () => { removed = true; dlg!.Hide(ContentDialogResult.Primary); }, ButtonKind.Danger);
            remove.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            fields.Children.Add(remove);
        }

        dlg = new GarvoraDialog
        {
            Title = "🆓 " + t.Comp,
            Content = fields,
            PrimaryText = t.CompApply,
            SecondaryText = t.Cancel,
            PrimaryTestId = Ux.Id("pos-comp-item-apply"),
            SecondaryTestId = Ux.Id("pos-comp-item-cancel"),
        }.TestId("pos-comp-item-sheet");
        bool confirmed = await GarvoraDialogs.ShowAsync(this, dlg);
        // Detaches the fields from the dialog once it closes.
        dlg.Content = null;
        if (!confirmed) return;

        if (removed)
        {
            // The clerk's own exit, no approval
            CompResult off = await Ctl.SetLineCompAsync(line.LineId, null, null);
            CompFlash(off, t.CompRemoved);
            return;
        }
        // The rule comes from the typed reason matched against the known reason labels.
        JsonObject? rule = PosLineComp.Rule(reason.Text ?? "", st.ReasonLabels);
        string? word = rule["reason"]?.GetValue<string>();
        string detail = PosLineComp.Detail(line.Name, word);
        ReceiptApproval? approval = null;
        // "Над норму" BEFORE the change runs: a refused PIN is a no-op
        if (PosLineComp.NeedsApproval(perm))
        {
            // A null approval stops here, before any change is sent.
            approval = TakingApprovals.ToTaking(
                await _shell.Models.Operator.RequestApprovalAsync(ApprovalKind.DiscountOverLimit, detail));
            if (approval is null) return;
        }
        // An approval, when one was given, travels with the change.
        CompResult result = await Ctl.SetLineCompAsync(line.LineId, rule, approval);
        CompFlash(result, t.CompDone);
        // A risk entry is written only on success with a known location; the order number is
        // included only when it is above zero.
        if (result.Ok && _ui.Location is { } loc)
            Ctl.RecordRisk("manual_discount", loc.Id, PosLineComp.Damage(line), detail,
                _ui.TargetOrder?.OrderId,
                _ui.TargetOrder is { OrderNumber: > 0 } n
                    ? n.OrderNumber.ToString(CultureInfo.InvariantCulture) : null,
                null, approval);
    }

    private void CompFlash(CompResult res, string done)
    {
        var t = CompTexts;
        // Outcomes not listed show no flash; Crossed appends its detail to the save error only
        // when the detail is non-empty.
        string? message = res.Outcome switch
        {
            CompOutcome.Applied or CompOutcome.Removed => done,
            CompOutcome.NeedsNetwork => t.NeedsNetwork,
            CompOutcome.LineGone => t.CompGone,
            CompOutcome.Unsent => t.UnsentFirst,
            CompOutcome.Blocked => res.Block == StaffMealBlock.Delivered ? t.BlockedDelivery : t.BlockedPaid,
            CompOutcome.Failed => res.Detail ?? t.SaveError,
            CompOutcome.Crossed => res.Detail is { Length: > 0 } d ? t.SaveError + " (" + d + ")" : t.SaveError,
            _ => null,
        };
        if (message is not null) Session.ShowFlash(message);
    }

    private EqualSplitTexts Eq => EqualSplitTexts.ForLocale(Session.Locale);

    private PosEqualSplitPay EqualPay =>
        _equalPay ??= new PosEqualSplitPay(Session, _shell.Models.Card, _shell.Models.Operator);

    private bool MoneyDue => QrPayFlow.MoneyDue(_ui);

    private PosCommandHandler EqualSplitCommands()
    {
        // Sets equal.ready and the current money.due as facts; only equalSplit gets a label and a
        // run action.
        return new PosCommandHandler(
            c => c.With("equal.ready", true).With("money.due", MoneyDue),
            id => id == "equalSplit" ? "➗ " + Eq.Command : null,
            id =>
            {
                if (id != "equalSplit") return false;
                CloseTicketSheet();
                _ = EqualSplitAsync();        // the flow shows its own sheet
                return true;
            });
    }

    // Finish by equal parts; the same guards as a single payment run first.
    private async Task EqualSplitAsync()
    {
        EqualSplitTexts t = Eq;
        // The guards run in this order: target order, unsent new lines, network, pay guard, fiscal
        // first entry.
        Garvora.Core.Models.OrderSummary? order = _ui.TargetOrder;
        if (order is null) return;
        if (QrPayFlow.UnsentNew(_ui)) { Session.ShowFlash(t.Unsent); return; }
        if (!Session.Network.IsOnline()) { Session.ShowFlash(t.Offline); return; }

        // The guards before the sheet.
        if (_shell.Checkout is PosCheckout stale && !await stale.PayGuardAsync()) return;

        // The fiscal first-entry check must settle before the sheet opens.
        if (_shell.Checkout is PosCheckout guard
            && !await guard.FiscalFirstEntryAsync(PrecheckEntry.EqualSplit, order)) return;

        PosEqualSplitPay pay = EqualPay;
        // The default part count is derived from the order's guest count.
        int parts = Garvora.Pos.Money.EqualSplit.DefaultParts(0, order.Guests);
        // Stops when the equal-split sheet does not open.
        if (!await pay.OpenAsync(order, parts, t)) return;

        // The loop continues on the same pay object that OpenAsync prepared.
        await EqualSplitLoopAsync(pay, t);
    }
}
