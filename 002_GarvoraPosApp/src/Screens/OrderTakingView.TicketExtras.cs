/*
 * Builds the optional extra blocks of the order ticket panel from the current ticket state in _ui:
 * a combo suggestion banner, discount and fee rows, handoff print lines, a guest allergy bar and
 * the order notes field. The banner, handoff and allergy builders return null when their block
 * does not apply. Button actions go through Ctl, and the allergy editor opens as a centered sheet
 * through _shell. The notes text box is one reused control: it is moved between layouts and
 * refreshed from state only while the user is not typing in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Taking;
using Garvora.UI.Localization;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>Combo suggestion banner for the ticket, or null when nothing qualifies.</summary>
    private Control ComboSuggestBanner()
    {
        var s = PosComboSuggest.ForTicket(_ui);
        if (s == null) return null;
        var title = PosAppStrings.ServiceComboSuggestTitle(s.Name, Ux.Price(s.Savings, _ui.Currency));
        var inner = new StackPanel();
        inner.Children.Add(Toned(Ux.Text(title, "Garvora.Text.Body", bold: true), "Pos.InfoText"));
        inner.Children.Add(Ux.Caption(PosAppStrings.ServiceComboSuggestHint(PosComboSuggest.ItemsLabel(s, _ui.Lines))));
        // Apply is disabled while an order is submitting, but dismiss stays enabled. Both actions
        // identify the suggestion by its Signature.
        var apply = Ux.Button(PosAppStrings.ServiceComboSuggestApply, Ux.Id("pos-combo-suggest-apply"),
            () => Ctl.ApplyComboSuggestion(s.Signature), ButtonKind.Primary, enabled: !_ui.Submitting);
        var dismiss = Ux.Button(PosAppStrings.ServiceComboSuggestDismiss,
            Ux.Id("pos-combo-suggest-dismiss"), () => Ctl.DismissComboSuggestion(s.Signature),
            ButtonKind.Normal, enabled: true);
        dismiss.Margin = new Thickness(6, 0, 0, 0);
        var actions = Ux.Row(apply, dismiss);
        actions.Margin = new Thickness(0, 6, 0, 0);
        inner.Children.Add(actions);
        var banner = new Border { Child = inner, Margin = new Thickness(0, 4, 0, 4) }.Pos("Pos.Banner.Info");
        // The title is passed again as the group's text, as the other groups here do with their
        // visible label.
        return Ux.Group("pos-combo-suggest", banner, title);
    }

    /// <summary>
    /// Adds the manual discount row first, then the scheduled discount with its remove button, then
    /// the service and delivery fees. Each fee row appears only when its amount is above zero, so a
    /// zero fee adds nothing.
    /// </summary>
    private void ChargeRows(StackPanel col)
    {
        ManualDiscountRow(col);
        if (_ui.ScheduledDiscount is { } sched)
        {
            // The formatted line is trimmed once and then used as both the visible label and the
            // group text.
            var discountLabel =
                PosAppStrings.ServiceScheduledDiscountLine(sched.Label, PosMenuPeriod.PercentLabel(sched.Percent)).Trim();
            // The amount comes from CheckRuleAmount with a leading minus sign. It is not
            // recomputed from sched.Percent here.
            var scheduledDiscountGrid = Ux.Split(Ux.Muted(discountLabel),
                Ux.Muted("−" + Ux.Price(_ui.CheckRuleAmount, _ui.Currency)));
            scheduledDiscountGrid.Margin = new Thickness(0, 12, 0, 0);
            col.Children.Add(Ux.Group("pos-scheduled-discount", scheduledDiscountGrid, discountLabel));
            col.Children.Add(Ux.Button(PosAppStrings.ServiceScheduledDiscountRemove, Ux.Id("pos-scheduled-discount-remove"),
                Ctl.DismissScheduledDiscount, ButtonKind.Normal, enabled: true));
        }

        if (_ui.ServiceFeeAmount > 0)
        {
            col.Children.Add(Ux.Group("pos-ticket-service-fee", Ux.Split(
                Ux.Muted(PosAppStrings.PosFiscalServiceLine), Ux.Muted(Ux.Price(_ui.ServiceFeeAmount, _ui.Currency))),
                PosAppStrings.PosFiscalServiceLine));
        }

        if (_ui.DeliveryFeeAmount > 0)
        {
            col.Children.Add(Ux.Group("pos-ticket-delivery-fee", Ux.Split(
                Ux.Muted(DlTexts.Fee), Ux.Muted(Ux.Price(_ui.DeliveryFeeAmount, _ui.Currency))),
                DlTexts.Fee));
        }
    }

    /// <summary>
    /// Both must hold: the OrderNotes option is on and the current view asks to show the note.
    /// </summary>
    private bool OrderNotesOn => O.OrderNotes && _ui.View.ShowOrderNote;

    private Control HandoffBlock()
    {
        // The labels follow the current UI language. An empty list means there are no handoff
        // details, so no block is built.
        var lines = OrderHandoff.PrintLines(_ui.Handoff, HandoffLabels.ForLanguage(GarvoraLanguage.Current));
        if (lines.Count == 0) return null;
        var col = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var line in lines) col.Children.Add(Ux.Muted(line));
        // The lines are stacked on screen and joined with " · " for the group text.
        return Ux.Group("pos-ticket-handoff", col, string.Join(" · ", lines));
    }

    private Control GuestAllergyBlock()
    {
        if (!TakingGuestAllergy.Offered(_ui, O)) return null;
        // A null normalized value means no allergy is recorded, so an add button is shown.
        // Otherwise a danger-styled plaque shows the value and opens the same editor.
        var value = GuestAllergies.Normalize(_ui.GuestAllergy);
        Control bar;
        if (value == null)
        {
            var add = Ux.Button(PosAppStrings.PosTakingGuestAllergyOpen, Ux.Id("pos-guest-allergy-btn"), OpenGuestAllergy);
            add.HorizontalAlignment = HorizontalAlignment.Left;
            // In the compact line layout, the add button gets the smaller command styling.
            if (LinesCompact) SmallCommand(add);
            bar = add;
        }
        else
        {
            var plaque = Ux.CardButton(
                Toned(Ux.Text(TakingGuestAllergy.PlaqueText(value, PosAppStrings.PosTakingGuestAllergyTitle, _ui.Locale),
                        "Garvora.Text.Body", bold: true), "Pos.DangerText"),
                Ux.Id("pos-guest-allergy-plaque"), PosAppStrings.PosTakingGuestAllergyEdit, OpenGuestAllergy);
            Ux.Role(plaque, "Pos.Button.Danger");
            Ux.Res(plaque, CornerRadiusProperty, "Pos.RadiusLg");
            plaque.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Ux.Res(plaque, PaddingProperty, "Pos.Padding.Banner");
            bar = plaque;
        }

        var col = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        col.Children.Add(bar);
        return col;
    }

    /// <summary>Opens the guest allergy sheet; confirming saves the value
    /// (<see cref="PosOrderController.SetGuestAllergyAsync"/>).</summary>
    private void OpenGuestAllergy()
    {
        // The variable is declared first so both callbacks can close the very sheet instance they
        // belong to.
        GuestAllergyView view = null;
        view = new GuestAllergyView(_ui.GuestAllergy, _ui.Locale,
            value => { Ctl.SetGuestAllergyAsync(value, Session.Life); _shell.Close(view); },
            () => _shell.Close(view));
        _shell.Open(view, "guest-allergy", SheetPlacement.Center, ShortHeight);
    }

    private Control OrderNotesField()
    {
        // _orderNotes is a single instance and a control can have only one parent. It is detached
        // from its previous Panel before going into the new labeled column.
        if (_orderNotes.Parent is Panel parent) parent.Children.Remove(_orderNotes);
        var col = Ux.Labeled(PosAppStrings.PosTakingOrderNotesLabel, _orderNotes);
        col.Margin = new Thickness(0, 8, 0, 0);
        return col;
    }

    private void SyncOrderNotes()
    {
        var value = _ui.OrderNotes ?? "";
        // Nothing is written while the box has keyboard focus, so state cannot overwrite text
        // mid-edit. Nothing is written either when the text already matches, with null treated as
        // empty on both sides.
        if (_orderNotes.IsKeyboardFocusWithin || (_orderNotes.Text ?? "") == value) return;
        // The flag is set only around the assignment, so code that reads it can tell this change
        // came from state and not from the user.
        _syncingNotes = true;
        _orderNotes.Text = value;
        _syncingNotes = false;
    }
}
