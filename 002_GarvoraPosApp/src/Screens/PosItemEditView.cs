/*
 * Shows an item-edit sheet driven by a PosItemEditModel: Attach subscribes to the model's state
 * and, on the UI dispatcher, builds the view once when the state opens, refreshes it on each
 * change and closes it when the state closes. The constructor lays out name and price inputs from
 * the form, with an optional reset-to-base checkbox and an override caption. Refresh rebuilds the
 * error line and footer buttons and disables the inputs while Busy. Save hands the raw texts to
 * the model's SaveAsync, and closing or cancelling routes back to the model's Dismiss.
 */
using System.Globalization;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.App.Screens;

/// <summary>The item-edit sheet: rename an item and set its price for this location or for all
/// locations. The controls are disabled while the save is in flight.
/// </summary>
public sealed class PosItemEditView : UserControl, IPosSheet
{
    private readonly PosItemEditModel _model;
    private readonly TextBox _name;
    private readonly TextBox _price;
    /// <summary>
    /// Null unless the form is location-scoped and the item has its own price; Save and Refresh
    /// treat a null box as unticked.
    /// </summary>
    private readonly CheckBox? _reset;
    private readonly StackPanel _status = new();
    private readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };

    private PosItemEditView(PosItemEditModel model, ItemEditForm form,
        string locationName, string currency)
    {
        _model = model;
        var perHere = form.LocationScope
            ? PosAppStrings.ServiceItemEditPriceHere(locationName)
            : PosAppStrings.ServiceItemEditPriceAll;
        _name = Ux.Input(Ux.Id("pos-item-edit-name"), PosAppStrings.ServiceItemEditName,
            form.Name);
        // Invariant culture with "0.##" drops trailing zeros and rounds to two places: 12.5 shows
        // "12.5", 12.0 shows "12", 3.456 shows "3.46".
        _price = Ux.Input(Ux.Id("pos-item-edit-price"), perHere,
            form.Price.ToString("0.##", CultureInfo.InvariantCulture), numeric: true);
        var panel = new StackPanel();
        panel.Children.Add(Ux.Labeled(PosAppStrings.ServiceItemEditName, _name));
        if (form.NameIsTranslation)
        {
            panel.Children.Add(Ux.Caption(PosAppStrings.ServiceItemEditNameTranslation));
        }

        panel.Children.Add(Ux.Labeled(perHere, _price));
        panel.Children.Add(Ux.Caption(form.LocationScope
            ? PosAppStrings.ServiceItemEditHintHere(Ux.Price(form.BasePrice, currency))
            : PosAppStrings.ServiceItemEditHintAll));
        // Resetting to the base price ignores a typed price, so ticking it disables the price box;
        // unticking enables it again.
        if (form.LocationScope && form.HasOwnPrice)
        {
            _reset = new CheckBox
            {
                Content = PosAppStrings.ServiceItemEditReset(Ux.Price(form.BasePrice, currency)),
                Margin = new Avalonia.Thickness(0, 8, 0, 0),
            };
            AutomationProperties.SetAutomationId(_reset, Ux.Id("pos-item-edit-reset"));
            _reset.IsCheckedChanged += (_, _) => _price.IsEnabled = !(_reset.IsChecked ?? false);
            panel.Children.Add(_reset);
        }

        if (form.OverridePrice is { } others)
        {
            var text = PosAppStrings.ServiceItemEditOverride(Ux.Price(others, currency));
            panel.Children.Add(Ux.Group("pos-item-edit-override", Ux.Caption(text), text));
        }

        panel.Children.Add(_status);
        Content = PosSheet.Frame(PosAppStrings.ServiceItemEditTitle, panel,
            model.Dismiss, "pos-item-edit", _footer);
    }

    /// <summary>Follows the model's state on the UI thread: opens the sheet when the edit opens,
    /// refreshes it on every change and closes it when the edit closes.</summary>
    public static void Attach(PosShell shell, PosItemEditModel model)
    {
        // Captured by the handler, so it survives across Changed events and holds the one sheet
        // this Attach has open.
        PosItemEditView? open = null;
        model.State.Changed += st => shell.Dispatcher.Post(() =>
        {
            if (!st.Open)
            {
                if (open is not null)
                {
                    // Clearing open before Close means a repeated closed state finds nothing to
                    // close, and the next open state builds a fresh view.
                    var closing = open;
                    open = null;
                    shell.Close(closing);
                }

                return;
            }

            if (open is null)
            {
                // Form is used without a null check whenever Open is true; a missing current
                // location gives an empty name.
                open = new PosItemEditView(
                    model, st.Form!,
                    shell.Session.CurrentLocation?.DisplayName ?? "",
                    shell.Session.Controller.Taking.Value.Currency);
                shell.Open(open, "item-edit", SheetPlacement.Center, 480);
            }

            open.Refresh(st);
        });
    }

    /// <inheritdoc />
    /// <remarks>A save in flight keeps the sheet up.</remarks>
    public bool CanDismiss => !_model.State.Value.Busy;

    /// <inheritdoc />
    public bool OnEnter()
    {
        Save();
        return true; // the edit sheet owns the take-bar's enter while open
    }

    /// <inheritdoc />
    public void OnClosed()
    {
        _model.Dismiss();
    }

    private void Save()
    {
        if (_model.State.Value.Busy)
        {
            return;
        }

        // The save is started without awaiting; the Busy check above and the disabled buttons in
        // Refresh stop a second press from starting another. Texts go unparsed to the model.
        _ = _model.SaveAsync(new ItemEditDraft(
            _name.Text ?? "", _price.Text ?? "", _reset?.IsChecked == true));
    }

    private void Refresh(ItemEditUiState st)
    {
        _status.Children.Clear();
        if (st.Error is { } err)
        {
            _status.Children.Add(Ux.Group("pos-item-edit-error", ScreenTone.Error(err), err));
        }

        _name.IsEnabled = !st.Busy;
        // A ticked reset box keeps the price disabled after Busy clears, matching the checkbox
        // handler.
        _price.IsEnabled = !st.Busy && _reset?.IsChecked != true;
        // Rebuilt on every refresh so the Save label becomes "…" and both buttons disable while
        // busy.
        _footer.Content = PosSheet.Actions(
            Ux.Button(PosAppStrings.ServiceItemEditCancel, null, _model.Dismiss, ButtonKind.Normal, !st.Busy),
            Ux.Button(st.Busy ? "…" : PosAppStrings.ServiceItemEditSave,
                Ux.Id("pos-item-edit-save"), Save, ButtonKind.Primary, !st.Busy));
    }
}
