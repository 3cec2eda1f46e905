/*
 * Shows and edits which printer receipts use on this device for one location. On attach the view
 * renders at once, then starts a single load of the location's printers and renders again on the
 * UI thread when it finishes. Every click on a choice or on the checkbox saves a changed copy of
 * the stored preference through PosBillPrinters.SetPref and redraws the list. Render always reads
 * the preference afresh, so what is drawn follows the last save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Garvora.Orders.Bill;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Screens;

/// <summary>Paper destination for one location. A receipt either inherits the location/branch default or sets a station-only preferred printer; other
/// jobs keep following the configured job policy.</summary>
public sealed class DevicePrinterView : UserControl
{
    private readonly PosSession _s;
    private readonly string _locationId;
    private readonly PosPrintRoutingTexts _t;
    private readonly StackPanel _list = new();
    private IReadOnlyList<LocationPrinter>? _printers;
    private bool _loadStarted;

    public DevicePrinterView(PosSession s, string locationId)
    {
        _s = s;
        _locationId = locationId;
        _t = PosPrintRoutingTexts.For(s.Locale);

        var hint = Ux.Caption(_t.DeviceHint);
        hint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;

        var ask = new CheckBox
        {
            Content = new TextBlock { Text = _t.AskOnPrecheck, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            IsChecked = PosBillPrinters.Pref(s, locationId).AskOnPrecheck,
            MinHeight = 40,
            Margin = new Avalonia.Thickness(0, 6, 0, 0),
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsEnabled = !string.IsNullOrWhiteSpace(locationId),
        };
        Avalonia.Automation.AutomationProperties.SetAutomationId(ask, "pos-device-printer-ask");
        Avalonia.Automation.AutomationProperties.SetName(ask, _t.AskOnPrecheck);
        // Pref is read again at click time instead of reusing a captured value, so a receipt
        // choice saved after construction is kept; the with-copy changes only AskOnPrecheck.
        ask.Click += (_, _) => Save(PosBillPrinters.Pref(_s, _locationId) with { AskOnPrecheck = ask.IsChecked == true });
        var askHint = Ux.Caption(_t.AskOnPrecheckHint);
        askHint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;

        Content = Ux.Group("pos-device-printer", Ux.Column(4, Ux.Section(_t.DeviceTitle), hint,
            Ux.Group("pos-device-printer-select", _list, _t.DeviceTitle), ask, askHint), _t.DeviceTitle);

        // Render runs on every attach, but the _loadStarted flag makes the printer load start only
        // once for each instance, even if the view is detached and attached again.
        AttachedToVisualTree += (_, _) =>
        {
            Render();
            if (_loadStarted) return;
            _loadStarted = true;
            _ = LoadAsync();
        };
    }

    private async Task LoadAsync()
    {
        // On cancellation the method returns without rendering, so the loading caption stays
        // shown.
        try { _printers = await PosBillPrinters.ListAsync(_s, _locationId, _s.Life); }
        catch (OperationCanceledException) { return; }
        Dispatcher.UIThread.Post(Render);
    }

    private void Save(DevicePrinterPref pref)
    {
        PosBillPrinters.SetPref(_s, _locationId, pref);
        Render();
    }

    /// <summary>
    /// Stretches the control's content horizontally and returns the same control, so it can wrap
    /// the added items inline.
    /// </summary>
    private static T Left<T>(T c) where T : ContentControl { c.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch; return c; }

    private void Render()
    {
        // The list is cleared and fully rebuilt on each call, so the selection marks always come
        // from the current stored preference.
        _list.Children.Clear();
        var pref = PosBillPrinters.Pref(_s, _locationId);
        var editable = !string.IsNullOrWhiteSpace(_locationId);
        // The inherit-default entry is selected when no receipt printer is stored, and choosing it
        // saves a null Receipt.
        var byRole = Ux.ListItem(_t.DeviceByRole, "pos-device-printer-option-role", () => Save(pref with { Receipt = null }), pref.Receipt == null);
        byRole.IsEnabled = editable;
        _list.Children.Add(Left(Ux.Wide(byRole)));

        var printers = _printers ?? System.Array.Empty<LocationPrinter>();
        var choices = new List<PrinterTarget>(printers.Select(p => p.Target));
        var saved = pref.Receipt;
        // A saved printer that is missing from the loaded list is put first so the current choice
        // stays visible; before the load finishes the list is empty, so only the saved printer
        // appears.
        if (saved != null && !choices.Any(p => PrinterGroups.SamePrinter(p, saved))) choices.Insert(0, saved);

        foreach (var p in choices)
        {
            var target = p;
            var match = PosBillPrinters.Label(p, printers, _t.Offline);
            // The offline suffix is added only when printers were loaded and none matches, so an
            // empty or not-yet-loaded list never gets it here.
            if (printers.Count > 0 && !printers.Any(a => PrinterGroups.SamePrinter(a.Target, p))) match += " · " + _t.Offline;
            var item = Ux.ListItem(match, "pos-device-printer-option-" + p.DeviceId, () => Save(pref with { Receipt = target }),
                PrinterGroups.SamePrinter(pref.Receipt, p));
            item.IsEnabled = editable;
            _list.Children.Add(Left(Ux.Wide(item)));
        }

        // The loading caption is shown while _printers is still null, and the no-printers caption
        // only after a load returns an empty list.
        if (_printers == null) _list.Children.Add(Ux.Caption(_t.PickLoading));
        else if (printers.Count == 0) _list.Children.Add(Ux.Caption(_t.NoPrinters));
    }
}
