namespace Garvora.Pos.App.Screens;

using System.Globalization;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Hotel;
using Garvora.UI.Controls;

// Room charge: a stay is picked from the open stays, which can be searched by room, and the ticket's
// amount is posted onto it. When the stay has a meal package, chosen ticket lines can go on the
// package instead, and only the rest lands on the stay.
public sealed class RoomChargeView : UserControl, IPosSheet
{
    private readonly RoomChargeViewData _d;
    private readonly Action _close;
    private readonly ContentControl _body;
    private readonly ContentControl _footer;
    private readonly ContentControl _list = new() { IsTabStop = false, Focusable = false };
    private readonly TextBox _search;
    private PosFolio? _picked;
    private bool _busy;
    // meal package state for the picked folio — reset per pick
    private bool _useMeal;
    private string? _meal;
    private int _covers = 1;
    private HashSet<string> _chosen = new(StringComparer.Ordinal);
    // the ticket's lines the package may cover; SetMealLines replaces them when they arrive later
    private IReadOnlyList<MealLine> _mealLines;

    public RoomChargeView(RoomChargeViewData data, Action close)
    {
        _d = data;
        _close = close;
        _mealLines = data.MealLines;
        _search = Ux.Input(Ux.Id("pos-room-charge-search"),
            data.Texts.RoomSearch);
        _search.TextChanged += (_, _) => RenderList();
        // The close control does nothing while a post is in flight.
        Content = PosSheet.Frame(
            $"🛏️ {data.Texts.RoomTitle} · {data.Money(data.Amount)}",
            _body = new ContentControl { IsTabStop = false, Focusable = false },
            () => { if (!_busy) close(); },
            "pos-room-charge", _footer = new ContentControl { IsTabStop = false, Focusable = false },
            Ux.Id("pos-room-charge-close"));
        Render();
    }

    public bool CanDismiss => !_busy;
    public event Action? Closed;
    public void OnClosed() => Closed?.Invoke();

    // back steps out of the confirm step back to the list. While a post is in flight back is
    // swallowed; on the list it is not handled.
    public bool OnBack()
    {
        if (_picked == null || _busy) return _busy;
        _picked = null;
        Render();
        return true;
    }

    // ENTER is the same ✓ on the confirm step; on the list it is not handled.
    public bool OnEnter()
    {
        if (_picked == null) return false;
        _ = ConfirmAsync();
        return true;
    }

    // only the list is refreshed; a confirm step stays as it is.
    public void Reload()
    {
        // A refresh must not throw away the covers and lines chosen on the confirm step.
        if (_picked != null) return;
        RenderList();
    }

    // ✓: post the rest onto the picked stay together with the chosen meal package. When the
    // post fails the confirm step is shown again.
    private async System.Threading.Tasks.Task ConfirmAsync()
    {
        var f = _picked;
        if (f == null || _busy) return;
        // State is worked out again here rather than trusting the disabled ✓, because ENTER
        // reaches this method without going through the button, so a blocked rest must still stop
        // the post.
        var (slot, meal, rest, blocked) = State(f);
        if (blocked) return;
        var pkg = _d.Meals();
        // The chosen ids are copied into an array, so ticking lines after this point does not
        // change what is posted.
        MealChoice? chosen = meal && pkg != null && slot != null
            ? new MealChoice(slot.Meal, _covers, pkg.Day, _chosen.ToArray())
            : null;
        // Busy is set before rendering so the confirm step shows the loading box and disabled
        // buttons. The check above then drops a second tap or ENTER.
        _busy = true;
        Render();
        bool posted;
        try
        {
            // Without ConfirmMeal, only the folio is passed on, with neither the meal choice nor
            // the rest.
            posted = _d.ConfirmMeal is { } withMeal
                ? await withMeal(f, chosen, rest)
                : await _d.Confirm(f); // lines only
        }
        finally { _busy = false; }
        // On failure the confirm step is drawn again with busy cleared, so staff can retry.
        if (posted) _close(); else Render();
    }

    // the meal stamp when the stay is the ticket's own folio
    private MealStamp? Own(PosFolio f) => f.Id == _d.OwnFolioId ? _d.OwnStamp : null;
    // the stay's meal package, if any
    private MealPackageInfo? PackageOf(PosFolio f) =>
        _d.Meals() is { } pkg && pkg.ByFolio.GetValueOrDefault(f.Id) is { } info ? info : null;
    // the ticket lines the package can cover
    private IReadOnlyList<MealLine> Eligible => MealPackage.EligibleLines(_mealLines);

    // The ticket's package lines arrived after the sheet opened; the list is rendered again
    // while no stay is picked.
    public void SetMealLines(IReadOnlyList<MealLine> lines)
    {
        _mealLines = lines;
        if (_picked == null) RenderList();
    }

    private (MealSlot? slot, bool meal, double rest, bool blocked) State(PosFolio f)
    {
        var slot = PackageOf(f)?.Meals.FirstOrDefault(s => s.Meal == _meal);
        // The package only counts with the checkbox on, a matching slot and at least one chosen
        // line. Unticking every line sends the full amount to the room.
        var meal = _useMeal && slot != null && _chosen.Count > 0;
        var rest = meal ? MealPackage.Rest(_d.Amount, _mealLines, _chosen) : _d.Amount;
        // Only a positive rest can be blocked. A ticket fully covered by the package can go onto a
        // stay that refuses charges.
        return (slot, meal, rest, rest > 0 && f.ChargeBlock(rest) != null);
    }

    private void Pick(PosFolio f)
    {
        var pkg = PackageOf(f);
        var slot = pkg == null ? null : MealPackage.DefaultSlot(pkg, _d.Hour(), Own(f));
        // The package starts switched on only when a default slot exists and the ticket has lines
        // it can cover.
        var any = slot != null && Eligible.Count > 0;
        _useMeal = any;
        _meal = slot?.Meal;
        // With no package slot, covers fall back to 1.
        _covers = slot == null ? 1 : MealPackage.DefaultCovers(MealPackage.SlotLeft(slot, Own(f)), _d.TicketGuests);
        // A fresh set per pick, so lines chosen for a previous stay never carry over. By default
        // every eligible line is chosen.
        _chosen = new HashSet<string>(any ? Eligible.Select(l => l.LineId) : Array.Empty<string>(),
            StringComparer.Ordinal);
        _picked = f;
        Render();
    }

    private void Render()
    {
        if (_picked is { } f)
        {
            RenderConfirm(f);
            return;
        }
        // the search field is detached from the previous column before it joins the new one
        if (_search.Parent is Panel parent) parent.Children.Remove(_search);
        _body.Content = Ux.Column(8, _search, _list);
        _footer.Content = null;
        RenderList();
    }

    private void RenderList()
    {
        var t = _d.Texts;
        var stays = RoomCharge.Folios(_d.Folios(), _d.RoomName, _search.Text);
        var body = new StackPanel();
        // An error replaces the list entirely, even if stays were loaded.
        if (_d.Error() is { } err)
        {
            body.Children.Add(Ux.Banner(err, BannerTone.Error, Ux.Id("pos-room-charge-error")));
            body.Children.Add(Ux.Button(t.Retry, Ux.Id("pos-room-charge-retry"), _d.Retry));
        }
        else if (_d.Loading() && stays.Count == 0)
        {
            body.Children.Add(Ux.Group("pos-room-charge-loading", Ux.Muted(t.Loading), t.Loading));
        }
        else if (stays.Count == 0)
        {
            body.Children.Add(Ux.Group("pos-room-charge-empty", Ux.Muted(t.RoomEmpty), t.RoomEmpty));
        }
        else
        {
            foreach (var f in stays) body.Children.Add(FolioRow(RoomCharge.Row(f, _d.Amount, _d.RoomName)));
            // The hint tests the full amount, not the rest a meal package might leave.
            if (stays.Any(f => f.ChargeBlock(_d.Amount) != null))
                body.Children.Add(Ux.Group("pos-room-charge-blocked-hint",
                    Ux.Caption(t.RoomBlockedHint), t.RoomBlockedHint));
        }
        _list.Content = body;
    }

    private Control FolioRow(RoomChargeRow row)
    {
        var t = _d.Texts;
        var f = row.Folio;
        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(Ux.Text("🛏️ " + row.RoomName, "Garvora.Text.Body", null, true, false));
        if (!string.IsNullOrEmpty(f.Label)) body.Children.Add(Ux.Caption(f.Label));
        var note = row.Blocked switch
        {
            "no_post" => t.RoomNoPost,
            "charge_limit" => t.RoomOverLimit,
            _ when row.LimitLeft is { } left => t.RoomLimitLeft.Replace("{amount}", _d.Money(left),
                StringComparison.Ordinal),
            _ => null,
        };
        if (note != null)
            body.Children.Add(Ux.Group($"pos-room-charge-note-{f.Id}",
                row.Blocked == null ? Ux.Caption(note) : Ux.Text(note, "Garvora.Text.Body", Ux.Rgb(0xB91C1C), bold: true), note));
        // the stay's meal package is described under the room
        if (PackageOf(f) is { } info)
        {
            var mealNote = MealPackage.RowNote(t, info);
            body.Children.Add(Ux.Group($"pos-room-charge-meal-note-{f.Id}", Ux.Text(mealNote, "Garvora.Text.Caption", Ux.Rgb(0x047857), false, true), mealNote));
        }
        // a blocked stay can only be picked while its meal package can still cover the ticket
        var noOpen = row.Blocked != null && (Eligible.Count == 0 || !MealPackage.Open(PackageOf(f), Own(f)));
        var balance = Ux.Caption(t.RoomBalance + " " + _d.Money(row.Balance));
        var button = Ux.CardButton(Ux.Split(body, balance),
            "pos-room-charge-" + f.Id, $"{row.RoomName} · {t.RoomBalance} {_d.Money(row.Balance)}",
            () => Pick(f));
        button.IsEnabled = !_busy && !noOpen;
        button.Margin = new(0, 0, 0, 6);
        // a second button to pay or close the stay, when the data offers one
        if (_d.SettleOf?.Invoke(f) is not { } extra) return button;
        if (_d.Settle is not { } open) return button;
        var extraButton = Ux.Button(extra.Item1,
            extra.Item2 ? Ux.Id("pos-folio-pay-" + f.Id) : Ux.Id("pos-folio-close-" + f.Id),
            () => open(f), enabled: !_busy);
        extraButton.Margin = new(6, 0, 0, 6);
        return Ux.Split(button, extraButton);
    }

    private void RenderConfirm(PosFolio f)
    {
        var t = _d.Texts;
        // A stay without a room id is looked up by an empty name.
        var room = _d.RoomName(f.RoomId ?? "");
        var (slot, meal, rest, blocked) = State(f);
        var body = new StackPanel { Tag = "pos-room-charge-confirm-step" };
        // the amount is the promise of the tap — name it again, and the room it lands on
        var headline = t.RoomConfirm.Replace("{amount}", _d.Money(rest), StringComparison.Ordinal)
            .Replace("{room}", room, StringComparison.Ordinal);
        body.Children.Add(Ux.Group("pos-room-charge-confirm-text",
            Ux.Text(headline, "Garvora.Text.Body", bold: true), headline));
        if (!string.IsNullOrEmpty(f.Label))
            body.Children.Add(Ux.Caption(t.RoomAccount.Replace("{name}", f.Label, StringComparison.Ordinal)));
        // With no slot matching _meal, the meal panel is left out.
        if (PackageOf(f) is { } pkg && slot != null)
            body.Children.Add(MealPanel(f, pkg, slot, rest));
        if (blocked)
            body.Children.Add(Ux.Banner(t.MealRestBlocked, BannerTone.Error, Ux.Id("pos-room-charge-rest-blocked")));
        body.Children.Add(Ux.Muted(t.RoomConfirmHint));
        // The slip is only offered when something actually lands on the folio.
        if (rest > 0)
            if (_d.Slip?.Invoke(f, rest) is { } tap)
                body.Children.Add(tap);
        if (_busy) body.Children.Add(new LoadingBox());
        _body.Content = Ux.Group("pos-room-charge-confirm-step", body, headline);
        var back = Ux.Button(t.Back, Ux.Id("pos-room-charge-back"), () => OnBack(), enabled: !_busy);
        // The meal label is used only when the package covers everything.
        var confirm = Ux.Button(meal && rest <= 0 ? t.MealConfirmButton : t.RoomConfirmButton,
            Ux.Id("pos-room-charge-confirm"), () => _ = ConfirmAsync(),
            ButtonKind.Primary, enabled: !_busy && !blocked);
        _footer.Content = PosSheet.Actions(back, confirm);
    }

    // the meal package inside the confirm step: use it or not, the meal, the covers and the
    // lines it covers. `rest` is the gross that lands on the folio once the covered lines leave.
    private Control MealPanel(PosFolio f, MealPackageInfo pkg, MealSlot slot, double rest)
    {
        var t = _d.Texts;
        var eligible = Eligible;
        var body = new StackPanel();
        // using the package is a checkbox
        body.Children.Add(Check(t.MealUse, "pos-room-charge-meal-use", _useMeal, eligible.Count > 0,
            on => { _useMeal = on; Render(); }));
        if (eligible.Count == 0)
            body.Children.Add(Ux.Caption(t.MealNoLines));
        if (_useMeal && eligible.Count > 0)
        {
            if (pkg.Meals.Count > 1)
                body.Children.Add(Ux.Wrap(pkg.Meals.Select(s => Ux.Chip(MealPackage.Label(t, s.Meal),
                    s.Meal == _meal, "pos-room-charge-meal-" + s.Meal, () =>
                {
                    // A slot with nothing left cannot be chosen. Switching meals resets covers to
                    // that slot's default.
                    if (MealPackage.SlotLeft(s, Own(f)) == 0) return;
                    _meal = s.Meal;
                    _covers = MealPackage.DefaultCovers(MealPackage.SlotLeft(s, Own(f)), _d.TicketGuests);
                    Render();
                })).ToArray()));
            var left = MealPackage.SlotLeft(slot, Own(f));
            var covers = Ux.Row(Ux.Text(t.MealCovers, "Garvora.Text.Body"),
                Ux.Button("−", Ux.Id("pos-room-charge-covers-minus"), () => { _covers--; Render(); }, enabled: _covers > 1),
                Ux.Group("pos-room-charge-covers", Ux.Text(_covers.ToString(CultureInfo.InvariantCulture), "Garvora.Text.Body", bold: true), _covers.ToString(CultureInfo.InvariantCulture)),
                Ux.Button("+", Ux.Id("pos-room-charge-covers-plus"), () => { _covers++; Render(); }, enabled: left == null || _covers < left));
            if (left is { } l && slot.Limit > 0)
                covers.Children.Add(Ux.Caption(t.MealLeft.Replace("{left}", l.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal).Replace("{limit}", slot.Limit.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)));
            body.Children.Add(covers);
            body.Children.Add(Ux.Caption(t.MealLines));
            foreach (var line in eligible)
                body.Children.Add(Check($"{line.Name} × {line.Quantity.ToString(CultureInfo.InvariantCulture)} · {_d.Money(line.Gross)}",
                    "pos-room-charge-meal-line-" + line.LineId, _chosen.Contains(line.LineId), true, on =>
                    {
                        // Render recomputes rest through State. Untouching the last line turns the
                        // package off for the charge while the checkbox stays on.
                        if (on) _chosen.Add(line.LineId); else _chosen.Remove(line.LineId);
                        Render();
                    }));
            var restLabel = rest > 0
                ? t.MealRest.Replace("{amount}", _d.Money(rest), StringComparison.Ordinal)
                : t.MealNoRest;
            body.Children.Add(Ux.Group("pos-room-charge-meal-rest",
                Ux.Text(restLabel, "Garvora.Text.Body", bold: true), restLabel));
        }
        var panel = new Border
        {
            BorderBrush = Ux.Rgb(0xE5E7EB), BorderThickness = new(1),
            CornerRadius = new(8), Padding = new(10), Margin = new(0, 6, 0, 6),
            Child = body,
        };
        return Ux.Group("pos-room-charge-meal", panel, t.MealUse);
    }

    private static CheckBox Check(string label, string testId, bool on, bool enabled, Action<bool> changed)
    {
        var box = new CheckBox { Content = label, IsChecked = on, IsEnabled = enabled, Margin = new(0, 4, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(box, testId);
        // IsChecked is set before this handler is attached, so the starting value does not fire
        // changed. An indeterminate state counts as off.
        box.IsCheckedChanged += (_, _) => changed(box.IsChecked == true);
        return box;
    }
}
