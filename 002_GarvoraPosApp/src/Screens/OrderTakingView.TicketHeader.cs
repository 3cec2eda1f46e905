/*
 * Builds the ticket header of the order-taking screen and handles the small sheets, the
 * online-orders button and the keyboard routing tied to it. TicketHeaderFlow stacks an optional
 * status row, one wrapping row of header controls, an optional table picker, an optional details
 * block and the guest assign bar. Toggle buttons flip the _headerMore or _upsellOpen flags and
 * call RenderTicket, so the header is rebuilt from those flags rather than changed in place. The
 * guest-count and guest-language sheets first close any open ticket sheet, then open through
 * _shell and close themselves when a choice is made. HandleHotkey turns a key event into a
 * PosKeyStroke and tries, in order, F1, the ticket keys and the mapped hotkeys, resetting
 * _qtyEntry for keys that are not typing.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Scan;
using Garvora.Pos.Service.Upsell;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Called on every render, so all of its layout follows the current flags. Guests are shown
    /// either inline or when the details panel is open.
    /// </summary>
    private Control TicketHeaderFlow(PosTicketWebTexts tw, PosTicketHeaderMode mode)
    {
        var column = new StackPanel();
        var density = HeaderDensityNow;
        var statusInline = HeaderStatusInline;
        var guestsInline = HeaderGuestsInline;
        var showGuests = guestsInline || _headerMore;

        // When the status is not inline, it appears only in the details block below (withStatus:
        // !statusInline), so it is never shown twice.
        if (statusInline)
        {
            var statusRow = HeaderStatusRow();
            if (statusRow is not null)
            {
                column.Children.Add(statusRow);
            }
        }

        var flow = new HeaderFlowRow { Margin = new Thickness(0, 2, 0, 6) };

        if (PosTicketWeb.TabNameInHeader(_ui, ServiceMode))
        {
            var tab = TabNameField();
            tab.Width = 144;
            tab.VerticalAlignment = VerticalAlignment.Center;
            flow.Add(tab);
        }

        // The table control appears only when table buttons are enabled and either the table is
        // set to show as a button or an order is being targeted.
        if (PosTicketWeb.TableButtonOn(_ui, ServiceMode) && (TableAsButton || _ui.TargetOrder is not null))
        {
            flow.Add(
                TableHeadWeb(tw),
                PosWebLayouts.HeaderAnchorMin(density, TicketDockWidth),
                true);
        }

        if (PosTicketWeb.OpenOrdersOn(_ui.View))
        {
            flow.Add(Tight(Flat(OpenOrdersHeadButton(tw))));
            // The online-orders button can only appear next to the open-orders button, never
            // without it.
            if (PosTicketWeb.OnlineOrdersInRow(_ui.View, guestsInline, _headerMore))
            {
                flow.Add(Tight(Flat(OnlineOrdersHeadButton(tw))));
            }
        }

        // Guest items get their own nested flow row, so they wrap as one group inside the outer
        // row. Each item has its horizontal padding narrowed.
        if (showGuests)
        {
            var items = HeaderGuestItems(tw);
            if (items is not null && items.Count > 0)
            {
                var guestRow = new HeaderFlowRow();
                foreach (var item in items)
                {
                    guestRow.Add(Tight(item));
                }

                flow.Add(Ux.Group("pos-ticket-header-guests", guestRow));
            }
        }

        // Shown only while some upsell items are folded. The Primary style marks the open state,
        // and each click flips it and rebuilds the ticket.
        if (_upsellFoldCount > 0)
        {
            var fold = Ux.Button(
                PosTicketWeb.UpsellFoldLabel(_upsellFoldCount), Ux.Id("pos-upsell-fold"),
                () =>
                {
                    _upsellOpen = !_upsellOpen;
                    RenderTicket();
                },
                _upsellOpen ? ButtonKind.Primary : ButtonKind.Normal, true);
            ToolTip.SetTip(fold, UpsellTexts.ForLocale(Session.Locale).Title);
            fold.MinHeight = 48;
            flow.Add(fold);
        }

        if (PosTicketWeb.HeaderToggle(mode))
        {
            // The label depends on density. Details shows the order label, badge and ellipsis;
            // inline guests show the badge and ellipsis; any other case shows the ellipsis alone.
            var toggle = Ux.Button(
                density is PosTicketHeaderDensity.Details
                    ? PosTicketWeb.OrderLabel(_ui, tw) + " · " + OrderBadgeWeb(tw) + " ⋯"
                    : guestsInline
                        ? OrderBadgeWeb(tw) + " ⋯"
                        : "⋯",
                Ux.Id("pos-ticket-details-toggle"),
                () =>
                {
                    _headerMore = !_headerMore;
                    RenderTicket();
                },
                _headerMore ? ButtonKind.Primary : ButtonKind.Normal, true);
            // The accessible name and tooltip describe what the next click will do: hide when
            // open, show when closed.
            var moreName = _headerMore ? tw.DetailsHide : tw.DetailsShow;
            AutomationProperties.SetName(toggle, moreName);
            ToolTip.SetTip(toggle, moreName);
            toggle.MinWidth = 48;
            toggle.MinHeight = 48;
            toggle.Padding = new Thickness(8, toggle.Padding.Top, 8, toggle.Padding.Bottom);
            flow.Add(toggle);
        }

        column.Children.Add(Ux.Group("pos-ticket-context-row1", flow));

        // The picker and the table button never both appear, because the picker requires
        // TableAsButton to be off.
        if (TablePickerOn && !TableAsButton)
        {
            column.Children.Add(TablePicker());
        }

        if (_headerMore)
        {
            // Guests are left out here because _headerMore also sets showGuests, so they are
            // already in the flow row.
            var moreRow = HeaderMoreBlock(tw, withStatus: !statusInline, withGuests: false);
            if (moreRow is not null)
            {
                column.Children.Add(moreRow);
            }
        }

        var guestBar = GuestAssignBar();
        if (guestBar is not null)
        {
            column.Children.Add(guestBar);
        }

        return Ux.Group("pos-ticket-header", column);
    }

    /// <summary>
    /// Works recursively through content controls, panel children and decorator children, setting
    /// each button's left and right padding to 8 and keeping its top and bottom. Any other control
    /// is returned unchanged. Panel children are copied with ToList before the walk.
    /// </summary>
    private static Control Tight(Control el)
    {
        switch (el)
        {
            case Button b:
                b.Padding = new Thickness(8, b.Padding.Top, 8, b.Padding.Bottom);
                break;
            case ContentControl cc when cc.Content is Control child:
                Tight(child);
                break;
            case Panel p:
                foreach (var child in p.Children.OfType<Control>().ToList())
                {
                    Tight(child);
                }

                break;
            case Decorator d when d.Child is not null:
                Tight(d.Child);
                break;
        }

        return el;
    }

    /// <summary>
    /// Clears every margin so the control sits flush in the flow row.
    /// </summary>
    private static Control Flat(Control el)
    {
        el.Margin = new Thickness(0);
        return el;
    }

    /// <summary>
    /// The accessible name shows the guest count, or a dash when no count is set yet.
    /// </summary>
    private Control GuestChip(PosTicketWebTexts tw)
    {
        var chip = Ux.Button(
            PosTicketWeb.GuestChipLabel(_ui.Guests, tw),
            Ux.Id("pos-guest-count-chip"),
            () => OpenGuestCountSheet(tw));
        AutomationProperties.SetName(chip, tw.GuestModalTitle + ": " + (_ui.Guests?.ToString(CultureInfo.InvariantCulture) ?? "—"));
        ToolTip.SetTip(chip, tw.GuestModalTitle);
        chip.MinWidth = 48;
        chip.MinHeight = 48;
        chip.FontWeight = FontWeight.SemiBold;
        Ux.Res(chip, TemplatedControl.BackgroundProperty, "Pos.AccentSoft");
        Ux.Res(chip, TemplatedControl.ForegroundProperty, "Pos.OnAccentSoft");
        return Ux.Group("pos-guest-count", chip, tw.GuestModalTitle);
    }

    /// <summary>
    /// Opens a centred sheet with a stepper, preset chips and a confirm button. The count is saved
    /// only on confirm.
    /// </summary>
    private void OpenGuestCountSheet(PosTicketWebTexts tw)
    {
        CloseTicketSheet();

        // Declared before assignment so the lambdas below can capture them. The sheet's own close
        // callback refers to sheet.
        TextBox input = null!;
        UserControl sheet = null!;

        var current = _ui.Guests;
        input = Ux.Input(
            Ux.Id("pos-guest-count-input"), tw.GuestModalTitle,
            current is { } c ? c.ToString(CultureInfo.InvariantCulture) : "");
        input.Width = 96;
        input.PlaceholderText = null;
        input.FontSize = 24;
        input.FontWeight = FontWeight.Bold;
        input.HorizontalContentAlignment = HorizontalAlignment.Center;

        // Minus treats text that does not parse as 1 and never goes below 1: "3" gives "2", "1"
        // stays "1", "" gives "1". Plus treats it as 0 and has no upper bound here: "" gives "1",
        // "5" gives "6".
        var minus = Ux.Button("−", Ux.Id("pos-guest-count-minus"), () => input.Text = "" + Math.Max(1, (int.TryParse(input.Text, out var n) ? n : 1) - 1));
        var plus = Ux.Button("+", Ux.Id("pos-guest-count-plus"), () => input.Text = "" + ((int.TryParse(input.Text, out var n) ? n : 0) + 1));
        foreach (var step in new[] { minus, plus })
        {
            step.MinWidth = 48;
            step.MinHeight = 48;
            step.FontSize = 20;
        }

        var stepper = Ux.Row(minus, input, plus);
        stepper.HorizontalAlignment = HorizontalAlignment.Center;
        input.Margin = new Thickness(12, 0, 12, 0);

        var presets = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
        // A preset shows as selected by the saved guest count, not by the current input text.
        // Clicking a preset only fills the input.
        foreach (var n in PosTicketWeb.GuestPresets)
        {
            var value = n;
            var chip = Ux.Chip(
                n.ToString(CultureInfo.InvariantCulture),
                _ui.Guests == n,
                Ux.Id("pos-guest-preset-" + n),
                () => input.Text = "" + value);
            chip.MinWidth = 48;
            chip.MinHeight = 48;
            chip.Margin = new Thickness(0, 0, 8, 8);
            presets.Children.Add(chip);
        }

        var confirmButton = Ux.Button(
            tw.GuestModalConfirm, Ux.Id("pos-guest-count-confirm"),
            () =>
            {
                // Text that does not parse, or a value outside GuestCountMin..GuestCountMax,
                // leaves the sheet open with nothing saved. A valid value is saved, the ticket is
                // rebuilt, and then the sheet closes.
                var n = int.TryParse(input.Text, out var v) ? v : (int?)null;
                if (n is null || n < PosTicketWeb.GuestCountMin || n > PosTicketWeb.GuestCountMax)
                {
                    return;
                }

                Ctl.SetGuests(n.Value);
                RenderTicket();
                _shell.Close(sheet);
            },
            ButtonKind.Primary, true);
        confirmButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        confirmButton.MinHeight = 48;

        var body = Ux.Column(0, stepper, Ux.Group("pos-guest-presets", presets, tw.GuestModalTitle));

        sheet = PosSheet.Frame(
            tw.GuestModalTitle, body,
            () => _shell.Close(sheet), "pos-guest-count-sheet",
            footer: confirmButton,
            barred: true, clampHeight: true);
        _shell.Open(sheet, "pos-guest-count", SheetPlacement.Center, 380);
        // Focusing and selecting the text lets a typed number replace the current value at once.
        input.Focus();
        input.SelectAll();
    }
    /// <summary>
    /// Read again on each use, so the options follow the current location.
    /// </summary>
    private IReadOnlyList<string> GuestLangOptionsNow => Ctl.GuestLangOptions(_ui.Location);

    /// <summary>
    /// Returns null, so no chip appears, when the location has no guest languages. An empty pick
    /// means no override, and the chip then names the location's primary language.
    /// </summary>
    private Control? GuestLangChip(PosTicketWebTexts tw)
    {
        var options = GuestLangOptionsNow;
        if (options.Count == 0)
        {
            return null;
        }

        var primary = Ctl.GuestLangPrimary(_ui.Location);
        var picked = Ctl.GuestLang.Picked(_ui.TargetOrder?.OrderId, options);
        // The label shown depends on whether a pick exists. With none, the text reads "location
        // only" plus the primary language in brackets.
        var shown = picked.Length == 0
            ? tw.GuestLangLocationOnly + " (" + PosTicketWebTexts.LangName(primary) + ")"
            : PosTicketWebTexts.LangName(picked);
        var chip = Ux.Button(
            "🌐 " + PosGuestLang.ShortLabel(primary, picked) + " ▾",
            Ux.Id("pos-guest-lang"),
            () => OpenGuestLangSheet(tw));
        AutomationProperties.SetName(chip, tw.GuestLangTitle + ": " + shown);
        ToolTip.SetTip(chip, tw.GuestLangTitle + ": " + shown);
        chip.MinHeight = 48;
        chip.MinWidth = 48;
        return chip;
    }

    private void OpenGuestLangSheet(PosTicketWebTexts tw)
    {
        CloseTicketSheet();

        var options = GuestLangOptionsNow;
        var primary = Ctl.GuestLangPrimary(_ui.Location);
        string? orderId = _ui.TargetOrder?.OrderId;
        var picked = Ctl.GuestLang.Picked(orderId, options);
        UserControl sheet = null!;
        var list = new StackPanel();

        // An empty code stands for the location-only choice. It counts as selected when nothing is
        // picked; any other code matches the pick ignoring case.
        void Option(string code, string label, string id)
        {
            var selected = (code.Length == 0 && picked.Length == 0) || string.Equals(code, picked, StringComparison.OrdinalIgnoreCase);
            var item = Ux.Button(
                code.Length == 0 ? label + (selected ? " ✓" : "") : PosTicketWebTexts.LangName(code) + (selected ? " ✓" : ""),
                Ux.Id(id),
                () =>
                {
                    // With no targeted order, the pick is not stored and the click just closes the
                    // sheet and rebuilds the ticket.
                    if (orderId is not null)
                    {
                        Ctl.GuestLang.SetPicked(orderId, code);
                    }

                    _shell.Close(sheet);
                    RenderTicket();
                });
            item.MinHeight = 48;
            item.HorizontalContentAlignment = HorizontalAlignment.Left;
            list.Children.Add(item);
        }

        // The location-only option always comes first, followed by one option per configured
        // language.
        Option("", tw.GuestLangLocationOnly + " (" + PosTicketWebTexts.LangName(primary) + ")", Ux.Id("pos-guest-lang-none"));
        foreach (var code in options)
        {
            Option(code, PosTicketWebTexts.LangName(code), Ux.Id("pos-guest-lang-" + code));
        }

        sheet = PosSheet.Frame(
            tw.GuestLangTitle, Ux.Group("pos-guest-lang-options", list, tw.GuestLangTitle), () => _shell.Close(sheet),
            "pos-guest-lang-menu", barred: true, clampHeight: true);
        _shell.Open(sheet, "pos-guest-lang", SheetPlacement.Center, 380);
    }

    /// <summary>
    /// A Grid layers the count badge over the top-right corner of the button, using a negative
    /// margin. The badge appears only when there are new orders, and its fill depends on highlight.
    /// </summary>
    private Control OnlineOrdersHeadButton(PosTicketWebTexts tw)
    {
        var (newCount, highlight) = Ctl.OnlineOrdersBadge(_ui.Location?.Id);
        var btn = Ux.Button(
            "🛍",
            Ux.Id("pos-online-orders-button"),
            () =>
            {
                CloseTicketSheet();
                _shell.OpenOnlineOrders(false);
            });
        AutomationProperties.SetName(btn, tw.OnlineOrders);
        ToolTip.SetTip(btn, tw.OnlineOrders);
        btn.MinWidth = 48;
        btn.MinHeight = 48;
        var wrap = new Grid { Margin = new Thickness(6, 0, 0, 0) };
        wrap.Children.Add(btn);
        if (newCount > 0)
        {
            var badge = new Border
            {
                Background = new SolidColorBrush(highlight
                    ? Avalonia.Media.Color.FromRgb(79, 70, 229)
                    : Avalonia.Media.Color.FromRgb(107, 114, 128), 1),
                CornerRadius = new CornerRadius(10),
                MinWidth = 20,
                Height = 20,
                Padding = new Thickness(4, 1, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -6, -6, 0),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = newCount.ToString(CultureInfo.InvariantCulture),
                    FontSize = 11,
                    FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
            AutomationProperties.SetAutomationId(badge, "pos-online-orders-count");
            wrap.Children.Add(badge);
        }
        return wrap;
    }
    /// <summary>
    /// Clears any pending quantity first. The tone plays only if the work preferences allow sound
    /// for this kind of tone, with warnings checked separately; then the feedback is passed on.
    /// </summary>
    private void OnScanResult(ScanFeedback fb)
    {
        _qtyEntry.Reset();
        if (_shell.Session.Prefs.WorkChoice.SoundAllowed(fb.Tone == ScanTone.Warning))
        {
            _scanTones.Play(fb.Tone);
        }

        OnScanFeedback(fb);
    }

    /// <summary>
    /// Only function keys and a few named keys map to a stroke, and all others give null. A
    /// function key's name comes from its offset: F5 gives (F5 − F1) + 1 = 5, so "F5".
    /// </summary>
    internal static PosKeyStroke? Stroke(KeyEventArgs e)
    {
        var k = e.Key;
        var mods = e.KeyModifiers;
        var c = mods.HasFlag(KeyModifiers.Control);
        var a = mods.HasFlag(KeyModifiers.Alt);
        var s = mods.HasFlag(KeyModifiers.Shift);
        var key = k is >= Key.F1 and <= Key.F24 ? "F" + ((int)k - (int)Key.F1 + 1)
            : k switch
            {
                Key.Return => "Enter",
                Key.Delete => "Delete",
                Key.Up => "ArrowUp",
                Key.Down => "ArrowDown",
                Key.F => "F",
                _ => null
            };
        return key is null ? null : new PosKeyStroke(key, Ctrl: c, Shift: s, Alt: a);
    }

    /// <summary>
    /// Keys that put text into a field. HandleHotkey uses this so that typing does not clear a
    /// pending quantity.
    /// </summary>
    internal static bool Typing(Key key)
        => key is Key.Space
            or >= Key.D0 and <= Key.Z
            or >= Key.NumPad0 and <= Key.Divide
            or >= Key.OemSemicolon and <= Key.OemBackslash
            or Key.ImeProcessed or Key.DeadCharProcessed;

    /// <summary>
    /// The multiline case must come before the plain TextBox case, because a multiline box also
    /// matches TextBox.
    /// </summary>
    private static PosKeyField FieldOf(object? focused)
        => focused switch
        {
            TextBox { AcceptsReturn: true } => PosKeyField.Multiline,
            TextBox or AutoCompleteBox => PosKeyField.Single,
            ComboBox { IsEditable: true } => PosKeyField.Single,
            _ => PosKeyField.None
        };

    private bool HotkeysOn => _shell.Session.Prefs.WorkChoice.KeyboardShortcuts.Value;

    /// <summary>
    /// Returns true when the key was handled. F1 with no modifiers opens the hotkeys sheet whatever
    /// has focus. Ticket keys are tried next, then the taking hotkeys for the focused field type.
    /// </summary>
    private bool HandleHotkey(KeyEventArgs e)
    {
        if (!HotkeysOn)
        {
            _qtyEntry.Reset();
            return false;
        }

        var field = FieldOf(Focused());
        if (Stroke(e) is { Key: "F1" } k0 && k0.NoMods)
        {
            _qtyEntry.Reset();
            OpenHotkeysSheet();
            return true;
        }

        if (Stroke(e) is { } k && TicketKey(k, field))
        {
            return true;
        }

        var hit = Stroke(e) is { } s ? PosHotkeys.ResolveTaking(s, field) : null;
        if (hit is null)
        {
            // Shift and typing keys leave _qtyEntry untouched, so a quantity being typed survives.
            // Any other key that is not a hotkey clears it.
            if (e.Key is not (Key.LeftShift or Key.RightShift) && !Typing(e.Key))
            {
                _qtyEntry.Reset();
            }
            return false;
        }

        return Run(hit.Value);
    }

    private object? Focused()
        => TopLevel.GetTopLevel(_shell)?.FocusManager?.GetFocusedElement();

    /// <summary>
    /// The discount key is handled before line moves and runs through RunGated with a label made
    /// from its first binding. Arrow moves need the wide layout and a focus that does not use
    /// arrows itself.
    /// </summary>
    private bool TicketKey(PosKeyStroke k, PosKeyField field)
    {
        if (PosHotkeys.IsDiscount(k))
        {
            _qtyEntry.Reset();
            return RunGated(
                "discount",
                PosHotkeys.TicketKeys["discount"][0] + " · " + HotkeysTexts.Discount);
        }

        if (PosHotkeys.ResolveLineMove(k, field) is not { } delta || !_wide || ArrowsOwnedBy(Focused()))
        {
            return false;
        }

        // Companion lines are skipped, so arrow moves only land on main lines. When MoveLine gives
        // null the key is left unhandled.
        var ids = _ui.Lines.Where(l => !l.IsCompanion).Select(l => l.LineId).ToList();
        var next = PosHotkeys.MoveLine(ids, SelectedLine()?.LineId, delta);
        if (next is null)
        {
            return false;
        }

        _qtyEntry.Reset();
        _selectedLineId = next;
        RenderTicket();
        BringLineIntoView(next);
        return true;
    }

    /// <summary>
    /// Walks up from the focused element until it reaches _shell. It returns true if any ancestor
    /// is a list, tree, range or numeric control, which use arrow keys themselves.
    /// </summary>
    private bool ArrowsOwnedBy(object? focused)
    {
        for (Visual? v = focused as Visual; v is not null && !ReferenceEquals(v, _shell); v = v.GetVisualParent())
        {
            if (v is SelectingItemsControl or TreeView or RangeBase or NumericUpDown or ListBoxItem or TreeViewItem)
            {
                return true;
            }
        }

        return false;
    }
}
