/*
 * Runs a card hold for a hotel bar folio: checking terminal support, placing a hold, resuming an
 * unfinished one and releasing it. The constructor renders once and starts StartAsync. StartAsync
 * first resumes any journaled pending hold for this folio, and otherwise checks whether the
 * terminal supports holds. Placing and resuming both hand their result to FinishAsync, which maps
 * it to a stage. The single `_stage` field drives Render and RenderFooter, and the busy stages
 * block closing the sheet and going back.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Device;
using Garvora.Pos.Hotel;
using Garvora.UI;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Hotel bar hold-on-file probe, place, resume, and release sheet.
/// </summary>
public sealed class BarPreauthView : UserControl, IPosSheet
{
    private readonly BarPreauthViewData _d;
    private readonly Action _close;
    private readonly ContentControl _body = new() { IsTabStop = false, Focusable = false };
    private readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
    /// <summary>
    /// Created once and moved into each newly built body, so typed text survives every re-render.
    /// </summary>
    private readonly TextBox _amount;
    private Stage _stage;
    /// <summary>
    /// Set only by the Declined case of FinishAsync and shown in the declined banner.
    /// </summary>
    private string? _declineReason;

    public BarPreauthView(BarPreauthViewData data, Action close)
    {
        _d = data;
        _close = close;
        // A currency such as "EUR" gives the label suffix ", EUR"; an empty currency adds nothing.
        var currency = string.IsNullOrEmpty(data.Currency) ? "" : ", " + data.Currency;
        _amount = Ux.Input(Ux.Id("pos-bar-preauth-amount"), data.Texts.AmountLabel + currency);
        // Only the footer is rebuilt, so the Place button's enabled state follows the amount
        // without rebuilding the body around the focused input.
        _amount.TextChanged += (_, _) => RenderFooter();
        Content = PosSheet.Frame("💳 " + data.Texts.Title, _body, Dismiss,
            "pos-bar-preauth-modal", footer: _footer,
            closeAutomationId: Ux.Id("pos-bar-preauth-x"));
        Render();
        // Not awaited, so the constructor returns while the probe or resume is still running.
        _ = StartAsync();
    }

    private enum Stage
    {
        Idle,
        Probing,
        Unsupported,
        Placing,
        Resuming,
        Declined,
        Unknown,
        Releasing,
        ConfirmRelease,
    }

    /// <summary>
    /// These stages have an async call in flight; Declined, Unknown, Unsupported and ConfirmRelease
    /// leave the sheet free to close.
    /// </summary>
    private bool Busy => _stage is Stage.Probing or Stage.Placing or Stage.Resuming or Stage.Releasing;

    public bool CanDismiss => !Busy;

    public event Action? Closed;

    public void OnClosed() => Closed?.Invoke();

    /// <summary>
    /// Back from the release confirmation returns to Idle and counts as handled; otherwise back is
    /// swallowed only while busy.
    /// </summary>
    public bool OnBack()
    {
        if (_stage == Stage.ConfirmRelease)
        {
            _stage = Stage.Idle;
            Render();
            return true;
        }
        return Busy;
    }

    public bool OnEnter() => false;

    /// <summary>
    /// Skipped while busy so the loading state is not replaced mid-operation.
    /// </summary>
    public void Reload()
    {
        if (!Busy)
            Render();
    }

    private void Dismiss()
    {
        if (!Busy)
            _close();
    }

    private async Task StartAsync()
    {
        // A journaled pending hold for this folio takes priority over probing.
        if (await ResumeAsync())
            return;
        // With an active hold already on the folio no probe is run; the stage stays Idle, or
        // becomes Unsupported when there is no terminal.
        if (BarPreauth.ActiveTerminalHold(_d.Folio()) is not null)
        {
            if (_d.Terminal is null)
                Set(Stage.Unsupported);
            return;
        }
        if (_d.Terminal is null)
        {
            Set(Stage.Unsupported);
            return;
        }
        Set(Stage.Probing);
        bool? ok;
        // An empty terminal id is passed as null, and any non-cancellation exception counts as an
        // unknown answer; only a true answer leads to Idle.
        try { ok = await _d.Bridge.PreauthSupportedAsync(string.IsNullOrEmpty(_d.Terminal.Id) ? null : _d.Terminal.Id); }
        catch (Exception ex) when (ex is not OperationCanceledException) { ok = null; }
        Set(ok == true ? Stage.Idle : Stage.Unsupported);
    }

    private async Task<bool> ResumeAsync()
    {
        // A pending hold that belongs to another folio is left in the journal untouched.
        var pending = BarPreauth.ReadPendingHold(_d.Journal, _d.LocationId);
        if (pending is null || pending.FolioId != _d.FolioId)
            return false;
        Set(Stage.Resuming);
        // The pending op id is passed on so FinishAsync clears exactly this journal entry once the
        // hold is saved.
        var result = await BarPreauth.ResumeHoldAsync(_d.Bridge, pending, _d.Journal, _d.LocationId, _d.By);
        await FinishAsync(result, pending.OpId);
        return true;
    }

    private async Task PlaceAsync()
    {
        // A hold is placed only with a terminal, an amount above zero in minor units, and no
        // operation running; the busy check guards against double taps.
        var amount = BarPreauth.HoldAmountMinor(_amount.Text);
        var terminal = _d.Terminal;
        if (terminal is null || amount <= 0 || Busy)
            return;
        // The op id is created before the call so the pending record can be journaled and later
        // resumed under it. The record takes the terminal id (null when empty) and the vendor,
        // falling back to the terminal name.
        var opId = BarPreauth.NewHoldOpId(_d.FolioId);
        Set(Stage.Placing);
        var pending = new PendingHold(opId, _d.FolioId, amount, _d.Currency,
            BarPreauth.IsoNow(DateTimeOffset.UtcNow),
            string.IsNullOrEmpty(terminal.Id) ? null : terminal.Id,
            terminal.Vendor ?? terminal.Name);
        var result = await BarPreauth.PlaceHoldAsync(_d.Bridge, pending, _d.Journal, _d.LocationId, _d.By);
        await FinishAsync(result, opId);
    }

    private async Task FinishAsync(PlaceHoldResult r, string opId)
    {
        switch (r)
        {
            case PlaceHoldResult.Held h:
            {
                // The hold is saved to the folio before the journal entry is cleared. If the save
                // fails, the entry stays and the stage becomes Unknown, whose Check again button
                // runs ResumeAsync.
                var save = await _d.Save(_d.FolioId, h.Hold);
                if (save.Success)
                {
                    BarPreauth.ClearPendingHold(_d.Journal, _d.LocationId, opId);
                    _d.Notify(_d.Texts.Held
                        .Replace("{amount}", _d.MoneyMinor(h.Hold.AmountMinor), StringComparison.Ordinal)
                        .Replace("{card}", BarPreauth.CardLabel(h.Hold), StringComparison.Ordinal));
                    Set(Stage.Idle);
                }
                else
                {
                    _d.Notify((_d.Texts.SaveFailed + " " + save.Error).Trim());
                    Set(Stage.Unknown);
                }
                break;
            }
            case PlaceHoldResult.Declined d:
                _declineReason = d.Reason;
                Set(Stage.Declined);
                break;
            case PlaceHoldResult.Unsupported:
                Set(Stage.Unsupported);
                break;
            // The journal write failed, so the sheet returns to Idle, and the user may place
            // again.
            case PlaceHoldResult.JournalFailed jf:
                _d.Notify((_d.Texts.SaveFailed + " " + jf.Error).Trim());
                Set(Stage.Idle);
                break;
            // Any other result leaves the outcome open, so the sheet offers a recheck.
            default:
                Set(Stage.Unknown);
                break;
        }
    }

    private async Task ReleaseAsync()
    {
        // The hold is read again at tap time; if it is gone, nothing happens.
        var hold = BarPreauth.ActiveTerminalHold(_d.Folio());
        if (hold is null)
            return;
        Set(Stage.Releasing);
        var (ok, err, _) = await BarPreauth.ReleaseHoldAsync(_d.Bridge, hold, _d.Terminal?.Id);
        if (!ok)
        {
            // When the bridge gives no error text, the no-terminal message stands in.
            _d.Notify((_d.Texts.ReleaseFailed + " " + (err ?? _d.Texts.NoTerminal)).Trim());
            Set(Stage.Idle);
            return;
        }
        // The terminal has already released the hold at this point; the folio copy is marked
        // voided with the current time, and a failed save is only reported.
        var save = await _d.Save(_d.FolioId, hold with { Status = "voided", At = BarPreauth.IsoNow(DateTimeOffset.UtcNow) });
        if (!save.Success)
        {
            _d.Notify((_d.Texts.SaveFailed + " " + save.Error).Trim());
            Set(Stage.Idle);
            return;
        }
        _d.Notify(_d.Texts.Released);
        Set(Stage.Idle);
    }

    private void Set(Stage s)
    {
        _stage = s;
        Render();
    }

    private void Render()
    {
        var texts = _d.Texts;
        var folio = _d.Folio();
        (_amount.Parent as Panel)?.Children.Remove(_amount);
        var stack = new StackPanel();
        if (folio is null)
        {
            _body.Content = stack;
            RenderFooter();
            return;
        }
        // A folio without a label shows the first 8 characters of its id: "a1b2c3d4e5" shows as
        // "a1b2c3d4", and shorter ids show whole.
        stack.Children.Add(Ux.Text(string.IsNullOrEmpty(folio.Label) ? folio.Id[..Math.Min(8, folio.Id.Length)] : folio.Label, "Garvora.Text.Body", bold: true));
        var active = BarPreauth.ActiveTerminalHold(folio);
        if (_stage == Stage.ConfirmRelease && active is not null)
        {
            stack.Children.Add(Ux.Section(texts.ReleaseConfirmTitle));
            var body = texts.ReleaseConfirm.Replace("{amount}", _d.MoneyMinor(active.AmountMinor), StringComparison.Ordinal);
            stack.Children.Add(Ux.Group("pos-bar-preauth-release-confirm-text",
                Ux.Text(body, "Garvora.Text.Body"), body));
        }
        else if (active is not null)
        {
            var group = new StackPanel();
            var amount = texts.ActiveHold
                .Replace("{amount}", _d.MoneyMinor(active.AmountMinor), StringComparison.Ordinal)
                .Replace("{card}", BarPreauth.CardLabel(active), StringComparison.Ordinal);
            group.Children.Add(Ux.Banner(amount, BannerTone.Success));
            group.Children.Add(Ux.Muted(texts.ActiveHoldHint));
            // Hours are floored for the stale warning: an age of 30.7 hours shows as 30.
            if (BarPreauth.HoldIsStale(active, DateTimeOffset.UtcNow))
            {
                var stale = texts.Stale.Replace("{hours}",
                    ((int)Math.Floor(BarPreauth.HoldAgeHours(active, DateTimeOffset.UtcNow))).ToString(), StringComparison.Ordinal);
                group.Children.Add(Ux.Banner(stale, BannerTone.Warning, Ux.Id("pos-bar-preauth-stale")));
            }
            stack.Children.Add(Ux.Group("pos-bar-preauth-active", group, amount));
        }
        else
        {
            stack.Children.Add(Ux.Muted(texts.Intro));
            if (_stage == Stage.Unsupported)
            {
                stack.Children.Add(Ux.Banner(_d.Terminal is null ? texts.NoTerminal : texts.Unsupported,
                    BannerTone.Warning, Ux.Id("pos-bar-preauth-unsupported")));
            }
            else
            {
                // Locked while busy or while a hold's outcome is Unknown, so the amount cannot
                // change before the recheck.
                _amount.IsEnabled = !Busy && _stage != Stage.Unknown;
                stack.Children.Add(Ux.Labeled(texts.AmountLabel + (string.IsNullOrEmpty(_d.Currency) ? "" : ", " + _d.Currency), _amount));
                stack.Children.Add(Ux.Caption(texts.AmountHint));
            }
            if (_stage == Stage.Placing && _d.Terminal is not null)
                stack.Children.Add(Ux.Banner(texts.TapCard.Replace("{terminal}", _d.Terminal.Name, StringComparison.Ordinal), BannerTone.Info));
            if (_stage is Stage.Probing or Stage.Resuming)
                stack.Children.Add(Ux.Muted(_stage == Stage.Resuming ? texts.PendingFound : texts.Checking));
            if (_stage == Stage.Declined)
                stack.Children.Add(Ux.Banner(texts.Declined + (string.IsNullOrEmpty(_declineReason) ? "" : " (" + _declineReason + ")"),
                    BannerTone.Error, Ux.Id("pos-bar-preauth-declined")));
            if (_stage == Stage.Unknown)
                stack.Children.Add(Ux.Banner(texts.Unknown, BannerTone.Warning, Ux.Id("pos-bar-preauth-unknown")));
        }
        if (Busy)
            stack.Children.Add(new LoadingBox());
        _body.Content = Ux.Group("pos-bar-preauth-body", stack, texts.Title);
        RenderFooter();
    }

    private void RenderFooter()
    {
        var texts = _d.Texts;
        var folio = _d.Folio();
        var active = BarPreauth.ActiveTerminalHold(folio);
        // Close is always shown but disabled while busy, matching Dismiss.
        var actions = new List<Control> { Ux.Button(texts.Close, Ux.Id("pos-bar-preauth-close"), Dismiss, ButtonKind.Normal, !Busy) };
        // Settle is optional and supplies its own label and action as a pair.
        if (folio is not null && _d.Settle is { } settle)
            actions.Add(Ux.Button(settle.Item1, Ux.Id("pos-bar-preauth-settle"), settle.Item2, ButtonKind.Normal, !Busy));
        // Only one primary action is added, in this order: confirm release, release, check again,
        // then place. Place is omitted when the terminal is unsupported.
        if (folio is not null && active is not null && _stage == Stage.ConfirmRelease)
        {
            actions.Add(Ux.Button(texts.Release, Ux.Id("pos-bar-preauth-release-confirm"), () => _ = ReleaseAsync(),
                ButtonKind.Danger, !Busy));
        }
        else if (folio is not null && active is not null)
            actions.Add(Ux.Button(texts.Release, Ux.Id("pos-bar-preauth-release"), () => Set(Stage.ConfirmRelease),
                ButtonKind.Danger, !Busy));
        else if (folio is not null && _stage == Stage.Unknown)
            actions.Add(Ux.Button(texts.CheckAgain, Ux.Id("pos-bar-preauth-recheck"), () => _ = ResumeAsync(), ButtonKind.Primary, !Busy));
        else if (folio is not null && _stage != Stage.Unsupported)
            actions.Add(Ux.Button(_stage == Stage.Placing ? texts.Placing : texts.Place,
                Ux.Id("pos-bar-preauth-place"), () => _ = PlaceAsync(), ButtonKind.Primary, !Busy && _d.Terminal is not null
                    && BarPreauth.HoldAmountMinor(_amount.Text) > 0));
        _footer.Content = PosSheet.Actions(actions.ToArray());
    }
}
