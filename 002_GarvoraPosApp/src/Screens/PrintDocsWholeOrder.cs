using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money.Paper;

namespace Garvora.Pos.App.Screens;

/// <summary>The whole-order documents the operator prints from the Order panel: the order ticket, the expo
/// ticket, the delivery-address slip and the Wi‑Fi slip handing the guest the location's network. Each is
/// offered only when it applies to the order.</summary>
public sealed class PrintDocsWholeOrder : UserControl, IPosSheet
{
    private readonly PosShell _shell;

    /// <summary>The printables that apply to this order, in the order they are offered. Adding a printable is
    /// adding one entry.</summary>
    internal static List<Doc> Docs(PosShell shell, OrderSummary o)
    {
        var s = shell.Session;
        var w = new PosPrintDocsWords(s.Locale);
        var docs = new List<Doc>();
        // Each check decides whether its document applies, and the list keeps this fixed order, so
        // the menu always offers them in it.
        if (PosPaperDocs.OrderTicketOn(s, o))
            docs.Add(new Doc("pos-whole-order-ticket", w.OrderTicket, w.OrderTicketHint, () => PosPaperDocs.OrderTicketAsync(s, o)));
        if (PosPaperDocs.ExpoOn(s, o))
            docs.Add(new Doc("pos-whole-order-expo", w.Expo, w.ExpoHint, () => PosPaperDocs.ExpoAsync(s, o)));
        if (PosPaperDocs.DeliverySlipOn(s, o))
            docs.Add(new Doc("pos-whole-order-delivery-slip", w.Slip, w.SlipHint, () => PosPaperDocs.DeliverySlipAsync(s, o)));
        if (PosPaperDocs.WifiOn(s, o.LocationId))
            docs.Add(new Doc("pos-whole-order-wifi", w.WifiButton, w.WifiHint, () => PrintDocsWifiSlip.Open(shell, o.LocationId)));
        return docs;
    }

    /// <summary>The Order panel's button into these documents, or <c>null</c> when the order prints none.</summary>
    internal static Avalonia.Controls.Button? MenuButton(PosShell shell, OrderSummary o)
    {
        // Docs is built here only to count it, so an order with no applicable document gets no
        // button rather than an empty menu.
        if (Docs(shell, o).Count == 0)
            return null;
        var button = Ux.Button(new PosPrintDocsWords(shell.Session.Locale).WholeOrder, "pos-whole-order-button", () => Open(shell, o),
            ButtonKind.Tonal, stretch: true);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        return button;
    }

    public static void Open(PosShell shell, OrderSummary o)
        => shell.Open(new PrintDocsWholeOrder(shell, o), "pos-whole-order-menu", SheetPlacement.Center, 440);

    internal PrintDocsWholeOrder(PosShell shell, OrderSummary o)
    {
        _shell = shell;
        var w = new PosPrintDocsWords(shell.Session.Locale);

        var list = new StackPanel();
        foreach (var d in Docs(shell, o))
        {
            // Each print is a row with its hint under it.
            var doc = d;
            // The menu closes before the document runs, so the Wi‑Fi form opens in its place
            // rather than on top of it.
            Button print = Ux.Button(doc.Text, doc.Id, () => { _shell.Close(this); doc.Run(); }, ButtonKind.Tonal, stretch: true);
            print.HorizontalAlignment = HorizontalAlignment.Stretch;
            print.HorizontalContentAlignment = HorizontalAlignment.Left;
            print.Margin = new Avalonia.Thickness(0, 6, 0, 0);
            // The hint goes to the accessibility help text as well as the caption below it.
            AutomationProperties.SetHelpText(print, doc.Hint);
            list.Children.Add(print);
            list.Children.Add(Ux.Caption(doc.Hint));
        }

        Content = PosSheet.Frame(w.WholeOrderTitle, list, () => _shell.Close(this), "pos-whole-order-menu");
        AutomationProperties.SetName(this, w.WholeOrderTitle);
    }

    public bool OnBack() { _shell.Close(this); return true; }
    public void OnClosed() { }
    public bool OnEnter() => false;

    /// <summary>One printable in the whole-order menu.</summary>
    internal sealed record Doc(string Id, string Text, string Hint, Action Run);
}

/// <summary>The Wi‑Fi slip the operator hands the guest: a modal form — SSID, password, the "remember" toggle —
/// that prints the slip and closes.</summary>
public sealed class PrintDocsWifiSlip : UserControl, IPosSheet
{
    private readonly PosShell _shell;
    private readonly string _locationId;
    private readonly PosPrintDocsWords _w;
    private readonly TextBox _ssid;
    private readonly TextBox _password;
    private readonly ContentControl _error;
    /// <summary>
    /// Remembering starts on, and _busy drops a second print while one is running.
    /// </summary>
    private bool _remember = true, _busy;

    public static void Open(PosShell shell, string locationId)
        => shell.Open(new PrintDocsWifiSlip(shell, locationId), "pos-wifi-dialog", SheetPlacement.Center, 460);

    internal PrintDocsWifiSlip(PosShell shell, string locationId)
    {
        _shell = shell;
        _locationId = locationId;
        _w = new PosPrintDocsWords(shell.Session.Locale);

        var saved = PosPrintDocsModels.Wifi(shell.Session, locationId);
        _ssid = Ux.Input("pos-wifi-ssid", _w.WifiSsid, saved?.Ssid ?? "", false, false, 32);
        _password = Ux.Input("pos-wifi-password", _w.WifiPassword, saved?.Password ?? "", false, false, 63);
        // A refused entry is named where it is, so the operator reads why and corrects the field.
        _error = new ContentControl { IsTabStop = false, Focusable = false };
        // Any edit clears the banner, so an error never outlives the entry it named.
        _ssid.TextChanged += (_, _) => _error.Content = null;
        _password.TextChanged += (_, _) => _error.Content = null;

        var remember = Ux.Chip(_w.WifiRemember, _remember, "pos-wifi-remember",
            () => _remember = !_remember);
        remember.HorizontalAlignment = HorizontalAlignment.Left;

        var body = new StackPanel();
        body.Children.Add(Ux.Caption(_w.WifiSsid));
        body.Children.Add(_ssid);
        body.Children.Add(Ux.Caption(_w.WifiPassword));
        body.Children.Add(_password);
        remember.Margin = new Avalonia.Thickness(0, 10, 0, 0);
        body.Children.Add(remember);
        body.Children.Add(_error);

        Control actions = PosSheet.Actions(
            Ux.Button(_w.WifiCancel, "pos-wifi-cancel", () => _shell.Close(this), ButtonKind.Quiet),
            Ux.Button(_w.WifiPrint, "pos-wifi-print", () => PrintAsync(), ButtonKind.Primary));
        Content = PosSheet.Frame(_w.WifiTitle, body, () => _shell.Close(this), "pos-wifi-dialog", actions);
        AutomationProperties.SetName(this, _w.WifiTitle);
        // Focus is posted at background priority, so it runs after the load pass rather than
        // inside it.
        Loaded += (_, _) => Dispatcher.UIThread.Post(() => _ssid.Focus(), DispatcherPriority.Background);
    }

    private async Task PrintAsync()
    {
        // Both Enter and the Print button reach here, so the flag drops a repeat while a print is
        // in flight.
        if (_busy) return;
        var ssid = _ssid.Text ?? "";
        var password = _password.Text ?? "";
        // Validation runs before the flag is set, so a refused entry leaves the form free to
        // retry.
        if (!WifiSlipPaper.Valid(ssid, password))
        {
            _error.Content = Ux.Banner(_w.WifiInvalid, BannerTone.Error, "pos-wifi-error");
            return;
        }
        _busy = true;
        // The details are remembered per location before the print, so a failed print still fills the form next
        // time.
        PosPrintDocsModels.SaveWifi(_shell.Session, _locationId, _remember ? ssid.Trim() : null, password);
        // The finally frees the form even when the print throws. The sheet then stays open,
        // because Close is not reached.
        try { await PosPaperDocs.WifiAsync(_shell.Session, _locationId, ssid, password); } finally { _busy = false; }
        _shell.Close(this);
    }

    public bool OnBack() { _shell.Close(this); return true; }
    public void OnClosed() { }
    /// <summary>
    /// Enter starts the print without awaiting it and claims the key.
    /// </summary>
    public bool OnEnter() { _ = PrintAsync(); return true; }
}
