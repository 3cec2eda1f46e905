using System.Globalization;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Orders.Taking;
using Garvora.UI.Controls;
using Lang = Garvora.Pos.Money.Comp.PosCompTexts;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Controller;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Serial- en IMEI-vang aan de bon. Eén modal per lijn; lezer of toetsenbord
/// vangt het nummer. Een nummer dat al verkocht en niet geretourneerd is, geeft
/// eerst een waarschuwing; nogmaals bevestigen past het toch toe.
/// </summary>
internal static class SerialCaptureView
{
    // Voor het geval <see cref="PosOrderController.SerialAsk"/> opnieuw vuurt
    // terwijl de modal nog openstaat — geen tweede modal boven op de eerste.
    private static bool _open;

    /// <summary>Bekabelt <see cref="PosOrderController.SerialAsk"/> op de huidige taking.</summary>
    public static void Attach(PosShell shell, PosTaking taking)
    {
        var ctl = taking.Controller;
        ctl.AttachSerialHost();
        Action<string?> ask = lineId =>
        {
            // A null id means the ask was reset, which OpenAsync does on exit; ignoring it keeps
            // that reset from reopening the modal.
            if (lineId is null) return;
            // Opening is posted and not awaited, so the modal always starts on the UI thread and
            // the event handler returns at once.
            Dispatcher.UIThread.Post(() => _ = OpenAsync(shell, taking.Session, ctl, lineId));
        };
        ctl.SerialAsk.Changed += ask;
        // The controller outlives the shell: a shell discarded for a new one (a language switch) takes its hook off,
        // or its unseen modal would take the ask and the scans.
        shell.Unloaded += (_, _) => ctl.SerialAsk.Changed -= ask;
    }

    /// <summary>
    /// Opent de vang-modal voor één regel; na een geslaagde toepassing opent de
    /// dialoog opnieuw op de volgende regel die om een serienummer vraagt.
    /// </summary>
    public static async Task OpenAsync(Control anchor, PosSession session,
        PosOrderController ctl, string lineId)
    {
        // A request that arrives while the modal is open is dropped, not queued.
        if (_open) return;
        _open = true;
        try
        {
            // Each successful apply returns the next line that needs a number; null ends the
            // chain.
            string? next = lineId;
            while (next is not null) next = await ShowOneAsync(anchor, session, ctl, next);
        }
        finally
        {
            _open = false;
            // The ask is cleared even if a dialog throws, so a later ask for the same line still
            // fires.
            ctl.SerialAsk.Value = null;
        }
    }

    /// <summary>
    /// Toont één regel. Geeft de id van de eerstvolgende regel terug die om een
    /// serienummer vraagt (na een <b>geslaagde</b> toepassing), anders <c>null</c>
    /// om te stoppen.
    /// </summary>
    private static async Task<string?> ShowOneAsync(Control anchor, PosSession session,
        PosOrderController ctl, string lineId)
    {
        var t = PosSerialTexts.ForLocale(session.Locale);
        var line = ctl.Taking.Value.Lines.FirstOrDefault(
            l => l.LineId == lineId && PosSerial.IsActive(l));
        // The line was removed or is no longer active since it asked, so stop the chain without
        // showing anything.
        if (line is null) return null;
        var tracking = ctl.SerialTrackingOf(line.ItemId);
        if (tracking is null) return null;

        bool canEdit = ctl.SerialCanEdit;
        bool imei = tracking.Imei;

        string? rest = null;
        bool applied = false;
        bool checking = false;
        bool closed = false;
        (string Serial, string Line)? soldWarn = null;
        GarvoraDialog? dialog = null;

        // ── de dialoog ──────────────────────────────────────────────────
        // Controle- en foutmeldingen landen in een eigen slot zonder focus,
        // zodat een banner schrijven het toetsenbord nooit onderbreekt.
        var col = Ux.Column(10);
        var intro = Ux.Caption(t.Intro);
        intro.TextWrapping = TextWrapping.Wrap;
        col.Children.Add(intro);
        if (line.Quantity > 1)
        {
            var split = Ux.Text(
                PosSerialTexts.Fill(t.SplitHint, "n", Num(line.Quantity)),
                role: "Garvora.Text.Body");
            split.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(split, Ux.Id("pos-serial-split-hint"));
            col.Children.Add(split);
        }
        var input = Ux.Input(Ux.Id("pos-serial-input"),
            imei ? t.LabelImei : t.LabelSerial, line.SerialNumber ?? "",
            maxLength: imei ? 24 : 80);
        input.IsEnabled = canEdit;
        col.Children.Add(Ux.Labeled(imei ? t.LabelImei : t.LabelSerial, input));
        if (tracking.Required)
            col.Children.Add(Ux.Muted(t.RequiredNote));
        var status = new ContentControl
        {
            IsTabStop = false,
            Focusable = false,
        };
        col.Children.Add(status);

        // A null serial clears the number. On failure the dialog stays open with the error and
        // applied stays false.
        async Task SaveAsync(string? serial)
        {
            var res = await ctl.ApplyLineSerialAsync(line.LineId, serial, session.Life);
            if (res.Ok)
            {
                session.ShowFlash(serial is not null
                    ? PosSerialTexts.Fill(t.SavedToast, "number", serial)
                    : t.ClearedToast);
                applied = true;
                rest = res.RestLineId;
                dialog?.RequestClose(true);
            }
            else status.Content = Ux.Banner(FailText(res, session.Locale),
                BannerTone.Error, Ux.Id("pos-serial-error"));
        }

        // Eén pad voor toetsenbord én scanner.
        async Task ApplyTypedAsync(string raw)
        {
            // While the server check runs, Enter and scans are ignored, so one value is never
            // checked twice at the same time.
            if (!canEdit || checking) return;
            var check = PosSerial.Check(raw, tracking.Kind);
            if (!check.Ok)
            {
                status.Content = Ux.Banner(
                    check.Reason switch { "empty" => t.ErrEmpty, "tooLong" => t.ErrTooLong,
                        "imeiFormat" => t.ErrImeiFormat, _ => t.ErrImeiChecksum },
                    BannerTone.Error, Ux.Id("pos-serial-error"));
                return;
            }
            // From here on only the checked value is compared and saved, never the raw text.
            var value = check.Value!;
            // A duplicate inside the same ticket is a hard error; unlike the sold warning, it
            // cannot be confirmed away.
            if (ctl.SerialTakenInTicket(line.LineId, value) is not null)
            {
                status.Content = Ux.Banner(t.ErrInTicket, BannerTone.Error,
                    Ux.Id("pos-serial-error"));
                return;
            }
            // Tweede keer dezelfde gewaarschuwde waarde toepassen = bewust
            // toepassen.
            if (soldWarn is { } sold && sold.Serial == value)
            {
                await SaveAsync(value);
                return;
            }
            // Zolang de server-controle loopt, start geen tweede controle.
            checking = true;
            status.Content = Ux.Banner(t.Checking, BannerTone.Info,
                Ux.Id("pos-serial-checking"));
            SerialSale? hit;
            try { hit = await ctl.SerialSoldNotReturnedAsync(value, session.Life); }
            finally { checking = false; }
            // The dialog closed while the check ran; the line was already dismissed.
            if (closed) return;
            status.Content = null;
            if (hit is not null)
            {
                // Het nummer terug in het veld, zodat een bevestiging het
                // ongewijzigd toepast.
                input.Text = value;
                // If IssuedAt cannot be parsed, the warning shows an empty date and does not fail.
                // Otherwise it uses the short local date and time.
                var when = DateTimeOffset.TryParse(hit.Receipt.IssuedAt, out var d)
                    ? d.ToLocalTime().ToString("g") : "";
                var warning = PosSerialTexts.Fill(
                    PosSerialTexts.Fill(t.WarnSold, "number",
                        hit.Receipt.Number?.ToString() ?? "—"), "date", when);
                // Only the latest warned value is remembered, so a different number is checked and
                // warned about again.
                soldWarn = (value, warning);
                status.Content = Ux.Banner(warning, BannerTone.Warning,
                    Ux.Id("pos-serial-sold-warn"));
                if (dialog is not null) dialog.PrimaryText = t.ConfirmSold;
                return;
            }
            await SaveAsync(value);
        }

        // After a warning, the primary label reads confirm only while the trimmed field still
        // equals the warned value. Any edit returns it to Save.
        input.TextChanged += (_, _) =>
        {
            if (soldWarn is { } warned && dialog is not null)
                dialog.PrimaryText = warned.Serial == (input.Text ?? "").Trim()
                    ? t.ConfirmSold : t.Save;
        };

        // Clear appears only when the line already has a number. Skip appears only when nothing is
        // set and the number is optional; a required empty line offers only Close.
        if (line.SerialNumber is not null)
        {
            var clear = Ux.Button(t.Clear, Ux.Id("pos-serial-clear"),
                () => _ = SaveAsync(null));
            clear.IsEnabled = canEdit;
            clear.HorizontalAlignment = HorizontalAlignment.Left;
            col.Children.Add(clear);
        }
        else if (!tracking.Required)
        {
            var skip = Ux.Button(t.Skip, Ux.Id("pos-serial-skip"),
                () => dialog?.RequestClose(false));
            skip.HorizontalAlignment = HorizontalAlignment.Left;
            col.Children.Add(skip);
        }

        string title = line.Name
            + (tracking.WarrantyMonths is { } w
                ? " · " + PosSerialTexts.Fill(t.WarrantyMonths, "n", w.ToString())
                : "");
        dialog = new GarvoraDialog
        {
            Title = "#️⃣ " + (imei ? t.TitleImei : t.TitleSerial) + " — " + title,
            Content = col,
            PrimaryText = t.Save,
            SecondaryText = t.Close,
            IsPrimaryEnabled = canEdit,
            PrimaryTestId = Ux.Id("pos-serial-save"),
            SecondaryTestId = Ux.Id("pos-serial-close"),
        };
        // De hoofdknop sluit de dialoog niet zelf; een geslaagde toepassing doet dat.
        dialog.BeforePrimary = () =>
        {
            // Returning false keeps the dialog open; SaveAsync closes it only after a successful
            // apply.
            _ = ApplyTypedAsync(input.Text ?? "");
            return false;
        };

        // Scans komen in het veld terecht en volgen hetzelfde pad als het toetsenbord.
        ctl.ScanIntercept = code =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                input.Text = code;
                _ = ApplyTypedAsync(code);
            });
            // The scan is acknowledged at once, before the posted check has run.
            return new ScanFeedback(code, ScanTone.Ok, false);
        };

        try
        {
            await GarvoraDialogs.ShowAsync(anchor, dialog.TestId("pos-serial-modal"));
        }
        finally
        {
            // The intercept is removed even if the dialog throws, so later scans never reach a
            // closed field.
            ctl.ScanIntercept = null;
            closed = true;
        }
        // Een toepassing werd bewaard; is het niet gegaan, de regel afmelden.
        if (!applied) ctl.SerialDismiss(line.LineId);
        return rest;
    }

    /// <summary>Foutcode + omschrijving tot één regel voor de statusbanner.</summary>
    internal static string FailText(LineEditResult r, string locale)
    {
        var c = Lang.ForLocale(locale);
        // Lock and conflict outcomes show the detail alone. Other outcomes append a non-empty
        // detail in parentheses, e.g. "failed (timeout)".
        return r.Outcome switch
        {
            LineEditOutcome.Offline => c.NeedsNetwork,
            LineEditOutcome.NotFound => c.CompGone,
            LineEditOutcome.SerialLocked or LineEditOutcome.SerialConflict =>
                r.Detail ?? PosAppStrings.PosFlashActionFailed,
            _ => r.Detail is { Length: > 0 } d
                ? PosAppStrings.PosFlashActionFailed + " (" + d + ")"
                : PosAppStrings.PosFlashActionFailed,
        };
    }

    /// <summary>
    /// 2 gives "2", 2.5 gives "2.5" and 1.23456 gives "1.235", always with a point as decimal
    /// separator.
    /// </summary>
    private static string Num(double q) =>
        q.ToString(q == Math.Floor(q) ? "0" : "0.###", CultureInfo.InvariantCulture);
}
