/*
 * Builds the ticket-side parts of the order-taking screen (sent-line blocks, workflow status
 * pills, header chip rows, guest assignment bar, table timer pill and whole-ticket tip block) and
 * handles the actions on the selected line: quantity steps, undoable removal, line notes and
 * discarding. Each builder reads the current UI state in _ui and builds fresh controls, and
 * several return null when their feature is off so the caller can leave them out. Clicks hand
 * changes on through controller calls. The sent block's toggle and the table timer's minute tick
 * cause a re-render. SentMark decides whether a line is locked, and both quantity stepping and
 * removal check it before acting.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;
using GarvoraOrders = Garvora.Orders;
using LogicQty = Garvora.Orders.Logic.QtyFormat;

namespace Garvora.Pos.App.Screens;

/// <summary>Order taking — TickTicket <c>TakingScreen</c> · table/ticket/number/noTicket × product lists × sold-by-weight × note/wait/split.</summary>
public sealed partial class OrderTakingView : UserControl
{
    /// <summary>Toggle chip — Badge but never <c>ChipSelected</c> (ToggleButton.Chip's CSS is :checked-only).</summary>
    private static ToggleButton Badge(string label, bool highlighted, string? testId, Action? onClick)
    {
        var b = Ux.Chip(label, highlighted, testId, onClick);
        // Only the top and right margins are set, so badges placed side by side get gaps without
        // the first one being indented.
        b.Margin = new Thickness(0, 4, 6, 0);
        return b;
    }

    /// <summary>
    /// Passes the view's coursing setup to TakingScreen together with a localized label builder for
    /// course number n.
    /// </summary>
    private string CourseName(int c) => TakingScreen.CourseName(_ui.View.Coursing, c, n => PosAppStrings.PosTakingCourseLabel(n));

    /// <summary>TickTicket sent blocks: collapsed header (N new products, sent · ▾/▴) + card lines. Web = TableGuestBill sessionBlock.</summary>
    private Avalonia.Controls.Control SentBlock(System.Collections.Generic.IReadOnlyList<GarvoraOrders.Taking.TicketLine>? lines = null)
    {
        // Lines no kitchen has had (a parked bill's, one merged into a sent bill too) stand apart from the sent ones.
        if (lines is null && _ui.SentLines.GroupBy(l => l.WorkflowStatus is null).ToList() is { Count: 2 } parts)
            return new StackPanel { Children = { SentBlock([.. parts[0]]), SentBlock([.. parts[1]]) } };
        // Reached with a single kind of line: the caller passed one group from the split above, or
        // all current sent lines agree on whether they have a kitchen status. Passing explicit
        // lines stops the split from recursing again. GroupBy keeps first-appearance order, so the
        // kind seen first in SentLines is rendered first.
        lines ??= _ui.SentLines;
        var stack = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var n = TakingScreen.SentCount(lines);
        // A parked bill's lines (no kitchen status yet) are not sent.
        var label = lines.Any(l => l.WorkflowStatus is not null) ? PosAppStrings.PosTakingDraftSentBlock(n) : PosAppStrings.PosTakingDraftUnsent(n);
        // The header flips the one shared _sentExpanded flag and re-renders the ticket, so when
        // the lines are split into two blocks, both blocks collapse and expand together.
        var head = Ux.CardButton(
            Ux.Split(Ux.Text(label, "Garvora.Text.Body"),
                Ux.Text(_sentExpanded ? "▴" : "▾", "Garvora.Text.Body")),
            Ux.Id("pos-draft-sent-block"),
            label,
            () => { _sentExpanded = !_sentExpanded; RenderTicket(); });
        head.MinHeight = 48;
        stack.Children.Add(head);
        // When collapsed, only the header with its count label is shown and no line rows are
        // built.
        if (!_sentExpanded)
        {
            return stack;
        }
        // TableGuestBill grLineG: G{n} chip on sent rows only when guests are on.
        var showGuests = TakingScreen.ShowSentGuest(_ui);
        foreach (var l in lines)
        {
            var right = new StackPanel();
            // TableGuestBill lockedQtyChip: 🔒 prefix + tooltip on locked sent rows.
            var lockMark = PosTicketBlocks.SentLockOn(_ui.View) ? "🔒 " : "";
            // FormatLineQty gets the sold-by-weight flag, so weighed lines format their quantity
            // differently from counted ones before the " × name" part.
            var qty = Ux.Text(lockMark + LogicQty.FormatLineQty(l.Quantity, l.SoldByWeight) + " × " + l.Name, "Garvora.Text.Body");
            if (lockMark.Length > 0)
            {
                Avalonia.Controls.ToolTip.SetTip(qty, Tb.SentLock);
            }
            right.Children.Add(qty);
            var opts = l.OptionsText();
            // The options caption is added only when the options text is non-empty.
            if (opts != null && opts.Length > 0)
            {
                right.Children.Add(Ux.Caption(opts));
            }
            // The note is trimmed first, so a whitespace-only note produces no caption.
            var note = l.Note?.Trim();
            if (note != null && note.Length > 0)
            {
                var sentNote = Ux.Caption(note);
                sentNote.FontStyle = Avalonia.Media.FontStyle.Italic;
                right.Children.Add(sentNote);
            }
            // TableGuestBill grLineG / grLineChip: guest + course chips (TableGuestBill v1.16.0).
            var sentChips = new System.Collections.Generic.List<string>();
            // A null or zero GuestNo fails the "> 0" pattern, so those lines get no guest chip
            // even when guests are shown.
            if (l.GuestNo is > 0 && showGuests)
            {
                sentChips.Add(PosAppStrings.PosTakingGuestChip(l.GuestNo));
            }
            // Course chips start at course 2: a null course or course 1 shows nothing, and a held
            // course gets the held label appended.
            if (l.Course is > 1)
            {
                sentChips.Add(CourseName(l.Course.Value) + (l.Held ? " · " + PosAppStrings.PosTakingCourseHeld : ""));
            }
            if (sentChips.Count > 0)
            {
                // Guest and course chips share one caption joined with " · ", for example guest
                // chip · course label · held.
                right.Children.Add(Ux.Caption(string.Join(" · ", sentChips)));
            }
            var lineTotal = Ux.Caption(Ux.Price(l.LineTotal, _ui.Currency));
            lineTotal.Margin = new Thickness(8, 0, 0, 0);
            lineTotal.VerticalAlignment = VerticalAlignment.Center;
            var status = StatusBadge(l.WorkflowStatus);
            // The right side always holds the status pill and line total, and the more button is
            // added only when LineMoreButton returns one for this line.
            var row = Ux.Split(right, LineMoreButton(l) is { } more ? Ux.Row(status, lineTotal, more) : Ux.Row(status, lineTotal));
            row.Margin = new Thickness(0, 4, 0, 4);
            // The group id carries the LineId, so each sent row has a distinct identifier.
            stack.Children.Add(Ux.Group("pos-sent-line-" + l.LineId, row, l.Name));
            // A tray returned for the line goes directly under its row, inside the same stack.
            if (LineMoreTray(l) is { } tray) stack.Children.Add(tray);
        }

        return stack;
    }

    /// <summary>Per-product workflow badge on sent lines (TableGuestBill v1.15.0).</summary>
    private static Avalonia.Controls.Control StatusBadge(string? workflowStatus) =>
        TakingScreen.StatusOf(workflowStatus) switch
        {
            SentLineStatus.Preparing =>
                Ux.Pill(PosAppStrings.PosTakingLineStatusPreparing, BannerTone.Warning),
            SentLineStatus.Ready =>
                Ux.Pill(PosAppStrings.PosTakingLineStatusReady, BannerTone.Success),
            SentLineStatus.Served =>
                // TableGuestBill v1.24.3: served chip, neutral tone (.chip).
                NeutralPill(PosAppStrings.PosTakingLineStatusServed),
            SentLineStatus.Cancelled =>
                Ux.Pill(PosAppStrings.PosTakingLineStatusCancelled, BannerTone.Error),
            _ => NeutralPill(PosAppStrings.PosTakingLineStatusNew),
        };

    /// <summary>
    /// Resolves the selection while skipping companion lines. If the stored id is null, stale or
    /// points at a companion line, it falls back to the last non-companion line, and it is null
    /// only when there is no such line.
    /// </summary>
    private GarvoraOrders.Taking.TicketLine? SelectedLine() =>
        _ui.Lines.FirstOrDefault(l => l.LineId == _selectedLineId && !l.IsCompanion)
        ?? _ui.Lines.LastOrDefault(l => !l.IsCompanion);

    /// <summary>Qty chips — TickTicket qty arrows (−/+ on the selected line).</summary>
    private bool StepSelected(int delta)
    {
        var line = SelectedLine();
        // Weighed lines cannot be stepped, and locked lines cannot change. Returning false tells
        // the caller nothing happened.
        if (line == null || line.SoldByWeight || SentMark(line) == PosSentLineMark.Locked)
        {
            return false;
        }
        // Pins the selection to the resolved line, so a fallback choice stays selected for the
        // next step.
        _selectedLineId = line.LineId;
        Ctl.ChangeLineQty(line.LineId, delta);
        return true;
    }

    /// <summary>TickTicket remove-order — undoable delete of the selected line.</summary>
    private bool RemoveSelected()
    {
        var line = SelectedLine();
        // Unlike stepping, removal is allowed for weighed lines, and only a locked mark blocks it.
        if (line == null || SentMark(line) == PosSentLineMark.Locked)
        {
            return false;
        }
        RemoveWithUndo(line.LineId);
        return true;
    }

    private void RemoveWithUndo(string lineId)
    {
        // The line is captured for undo only when the RestoreLine flag is set, and the removal
        // still goes ahead either way.
        if (O.RestoreLine)
        {
            // The index is found before removal so an undo can put the line back at its old
            // position, and a line that is not found leaves the undo slot untouched.
            var idx = _ui.Lines.ToList().FindIndex(l => l.LineId == lineId);
            if (idx >= 0)
            {
                // There is a single undo slot, so a new removal overwrites any earlier entry.
                _undo = (_ui.Lines[idx], idx);
                // Stop followed by Start restarts the countdown, giving the latest removal a full
                // undo interval.
                _undoTimer.Stop();
                _undoTimer.Start();
            }
        }
        // The selection is cleared only if it pointed at the removed line, so SelectedLine then
        // falls back to the last remaining line.
        if (_selectedLineId == lineId)
        {
            _selectedLineId = null;
        }
        Ctl.RemoveLine(lineId);
    }

    /// <summary>TableGuestBill dicardDraft — confirmation, then close + discard.</summary>
    private async Task DiscardAsync()
    {
        var ok = await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = PosAppStrings.PosTakingDraftDeleteConfirmTitle,
            Content = new TextBlock { Text = PosAppStrings.PosTakingDraftDeleteConfirmText, TextWrapping = TextWrapping.Wrap },
            PrimaryText = PosAppStrings.PosTakingDraftDeleteAction,
            SecondaryText = PosAppStrings.PosCancel,
            IsDestructive = true,
            PrimaryTestId = Ux.Id("pos-draft-delete-confirm"),
        });
        // A cancelled or dismissed confirmation leaves the ticket untouched.
        if (!ok)
        {
            return;
        }
        // An open ticket sheet is closed before the ticket is discarded.
        if (_ticketSheet is { } sheet)
        {
            _shell.Close(sheet);
        }
        Ctl.DiscardTicket();
    }

    /// <summary>TicketSheets lineNote — per-line note sheet over the line feed.</summary>
    private void OpenLineNote(string lineId)
    {
        // An unknown line id is ignored silently, and no sheet opens.
        var line = _ui.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line == null)
        {
            return;
        }
        // The variable is declared before construction so the save and cancel callbacks can close
        // the very sheet that holds them, which the null-forgiving operator relies on.
        LineNoteView? view = null;
        view = new LineNoteView(
            line,
            note =>
            {
                // Saving stores the note and then closes the sheet, while cancelling only closes
                // it.
                Ctl.SetLineNote(lineId, note);
                _shell.Close(view!);
            },
            () => _shell.Close(view!));
        _shell.Open(view, "line-note", SheetPlacement.Center, 520);
    }

    /// <summary>
    /// Looked up from the session locale on each access, so a locale change shows up on the next
    /// render.
    /// </summary>
    private PosTicketBlockTexts Tb => PosTicketBlockTexts.ForLocale(Session.Locale);

    // TicketSheets v1.25.1 blockOrder.
    private bool WebTicketOrder => PosTicketBlocks.WebBlockOrder(_ui.View);

    private Avalonia.Controls.Control? GuestAssignBar()
    {
        // Returns null when guest assignment is off, and the header then has no bar.
        if (!PosTicketBlocks.GuestAssignOn(_ui, O.Guests, ServiceMode))
        {
            return null;
        }
        var b = Tb;
        var n = _ui.GuestBarCount;
        // The shared chip stands for guest 0 and comes first. It is active when no individual
        // guest is selected.
        var row = Ux.Row(Ux.Chip(b.GuestShared, _ui.ActiveGuestNo == 0, Ux.Id("pos-guest-chip-0"), () => Ctl.SelectGuest(0)));
        for (var i = 1; i <= n; i++)
        {
            // The loop variable is copied because a C# for variable is shared across iterations,
            // so without the copy every chip with n = 3 would select guest 4.
            var guestNo = i;
            row.Children.Add(Ux.Chip($"👤{guestNo}", _ui.ActiveGuestNo == guestNo, Ux.Id($"pos-guest-chip-{guestNo}"), () => Ctl.SelectGuest(guestNo)));
        }
        var add = Ux.Chip("＋ " + b.GuestAdd, false, Ux.Id("pos-guest-bar-add"), Ctl.AddGuest);
        // Adding guests stops at 99, where the add chip turns disabled.
        add.IsEnabled = n < 99;
        row.Children.Add(add);
        // TicketSheets v1.7.0 guestBillChip: TableGuestBill v1.15.0 — per-guest split check.
        if (PosTicketBlocks.GuestBillOn(n))
        {
            var bill = Ux.Chip("🔍 " + PosAppStrings.ServiceGuestBill, false, Ux.Id("pos-guest-bill"),
                () => _ = ShowGuestBillAsync());
            // A per-guest bill needs a specific guest, so the chip is disabled while the shared
            // guest 0 is active.
            bill.IsEnabled = _ui.ActiveGuestNo > 0;
            row.Children.Add(bill);
        }
        // Spacing and a minimum height are applied after all chips are in the row, including the
        // add and bill chips.
        foreach (var child in row.Children)
        {
            child.Margin = new Thickness(0, 0, 6, 0);
            child.MinHeight = 48;
        }
        // The row scrolls horizontally instead of wrapping, however many guests there are.
        var scroll = HScroll(row);
        Avalonia.Controls.ToolTip.SetTip(scroll, b.GuestBarHint);
        return Ux.Group("pos-guest-bar", scroll, b.GuestBarHint);
    }

    private Avalonia.Controls.Control? TicketHeaderFull()
    {
        var stack = new StackPanel();
        // The guest-chip cluster and the table chip share ONE flow-wrapped row;
        // groups wrap as whole units and each chip keeps its own width.
        var chips = HeaderChipsRow();
        if (chips != null)
        {
            stack.Children.Add(chips);
        }

        // Collects the keys of the chips that are available; GuestsRow then puts them in the
        // screen's declared order.
        var withinGuests = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        if (TakingScreen.GuestCountOn(_ui, O, ServiceMode) && Scr.Shows("guestCount"))
        {
            withinGuests.Add("guestCount");
        }
        // TableGuestBill grTableChip: live bill timer, red when idle.
        var tableTimer = TableTimerChip();
        // TableTimerChip is called on every build because it also starts or stops the minute tick,
        // and the timer key is added only when it returns a pill.
        if (tableTimer != null)
        {
            withinGuests.Add("tableTimer");
        }
        var within = new System.Collections.Generic.List<Avalonia.Controls.Control>();
        // TicketSheets v1.23.0: the guest-row chips come in declared order.
        foreach (var chip in PosTicketBlocks.GuestsRow(Scr, withinGuests))
        {
            // Keys without a matching chip map to null and are skipped.
            var item = chip switch
            {
                "guestCount" => GuestChip(Tw),
                "tableTimer" => tableTimer,
                _ => null,
            };
            if (item != null)
            {
                within.Add(item);
            }
        }
        // The language chip is always appended after the ordered chips.
        var withinLang = GuestLangChip(Tw);
        if (withinLang != null)
        {
            within.Add(withinLang);
        }
        // TableGuestBill v1.17.0 ticketBaseUi: the ticket-base chips form ONE
        // row in declared order: guests cluster and table.
        if (TablePickerOn && !TableAsButton)
        {
            // A picker that is not shown as a button gets its own line above the shared chip row.
            stack.Children.Add(TablePicker());
        }
        var row = TablePickerOn && TableAsButton ? TicketTableButton() : null;
        // In the row order, the "guestCount" key stands for the whole cluster of guest chips,
        // which is inserted together. A "table" key adds the table button when one was built, and
        // any other key is ignored.
        var rowKeys = TakingScreen.TicketHeaderRow(_ui.View, row != null, within.Count > 0);
        var taRow = new System.Collections.Generic.List<Avalonia.Controls.Control>();
        foreach (var key in rowKeys)
        {
            if (key == "table" && row != null)
            {
                taRow.Add(row);
            }
            else if (key == "guestCount")
            {
                taRow.AddRange(within);
            }
        }

        if (taRow.Count > 0)
        {
            // The wrapped row is added only when at least one chip or the table button made it in.
            stack.Children.Add(HeaderWrap("pos-ticket-header-guests", taRow));
        }
        var bar = GuestAssignBar();
        if (bar != null)
        {
            stack.Children.Add(bar);
        }
        // Null when the header has no content at all, so the caller can leave it out.
        return stack.Children.Count > 0 ? Ux.Group("pos-ticket-header", stack) : null;
    }

    /// <summary>constraint-stack-horizontal: allowed-divergence groups wrap as whole units.</summary>
    private static Avalonia.Controls.Control HeaderWrap(string testId, System.Collections.Generic.IEnumerable<Avalonia.Controls.Control> items)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        foreach (var child in items)
        {
            // Every child's margin is overwritten here, replacing any margin it was given earlier.
            child.Margin = new Thickness(0, 0, 6, 6);
            row.Children.Add(child);
        }
        return Ux.Group(testId, row);
    }

    /// <summary>TableGuestBill v1.16.0 tableTimerPill: live since table opened, red after idle minutes.</summary>
    private Avalonia.Controls.Control? TableTimerChip()
    {
        // With the timer off or no target order, the tick is stopped so idle tickets stop
        // re-rendering every minute.
        if (!PosTicketBlocks.TableTimerOn(_ui, ServiceMode) || _ui.TargetOrder is not { } order)
        {
            _tableTimerTick?.Stop();
            return null;
        }
        var idleMin = PosTicketBlocks.TableIdleMinutes(_ui.View.AppearanceJson);
        // Elapsed state comes from the order and the current time in Unix milliseconds, measured
        // against the idle threshold read from the appearance settings.
        var t = PosOpenBills.Timer(order, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), idleMin);
        if (t == null)
        {
            return null;
        }
        // The tick is created once and reused. Each tick queues a render, which rebuilds this pill
        // with fresh elapsed minutes.
        if (_tableTimerTick == null)
        {
            _tableTimerTick = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _tableTimerTick.Tick += (_, _) => QueueRender();
        }
        // Started only when not already running, so each re-render does not reset the minute
        // countdown.
        if (!_tableTimerTick.IsEnabled)
        {
            _tableTimerTick.Start();
        }
        var tip = PosOpenBills.Describe(PosOpenBillsTexts.ForLocale(Session.Locale), t);
        // An idle table gets the error tone, and otherwise the pill is neutral.
        var pill = t.Idle
            ? Ux.Pill(PosTicketBlocks.TableTimerLabel(t), BannerTone.Error)
            : NeutralPill(PosTicketBlocks.TableTimerLabel(t));
        Avalonia.Controls.ToolTip.SetTip(pill, tip);
        pill.VerticalAlignment = VerticalAlignment.Center;
        // TableGuestBill v1.21.0 tableTimerPill: red idle state announced to screen readers.
        var tableTimerChip = Ux.Group("pos-table-timer-chip", pill, tip);
        // The item status carries "idle" or "ok" so assistive technology gets the state that the
        // colour shows.
        AutomationProperties.SetItemStatus(tableTimerChip, t.Idle ? "idle" : "ok");
        return tableTimerChip;
    }

    /// <summary>TableGuestBill ticketTip (v1.17): tip on the whole check — % presets or a custom amount.</summary>
    private Avalonia.Controls.Control? TipsBlock()
    {
        // Returns null when tips are off, and the ticket then has no tip section.
        if (!PosTicketBlocks.TipsOn(_ui))
        {
            return null;
        }
        var b = Tb;
        var tip = _ui.TicketTip;
        // The shown amount comes from the current tip choice applied to the subtotal.
        var tipAmount = PosTicketBlocks.TipAmount(tip, _ui.Subtotal);
        var head = Ux.Split(Ux.Text(b.Tip, "Pos.Text.Label"), Ux.Text(Ux.Price(tipAmount, _ui.Currency), "Pos.Text.Label", null, true, false));
        var chips = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var p in PosTicketBlocks.TipPresets(_ui.Location?.TipPresets))
        {
            var pct = p;
            // A preset is shown as selected only when the tip is not custom and its percent
            // matches. The click reads _ui.TicketTip at click time, so it toggles from the latest
            // state rather than the one captured at render.
            var chip = Ux.Chip($"{pct}%", !tip.Custom && tip.Percent == pct, Ux.Id($"pos-tip-ticket-{pct}"), () => Ctl.SetTicketTip(PosTicketBlocks.TogglePercent(_ui.TicketTip, pct)));
            chip.Margin = new Thickness(0, 0, 6, 6);
            chips.Children.Add(chip);
        }
        var custom = Ux.Chip(b.TipCustom, tip.Custom, Ux.Id("pos-tip-ticket-custom"), () => Ctl.SetTicketTip(PosTicketBlocks.ToggleCustom(_ui.TicketTip)));
        custom.Margin = new Thickness(0, 0, 6, 6);
        chips.Children.Add(custom);
        var block = Ux.Column(0, head, chips);
        if (tip.Custom)
        {
            // The input box is created once and reused across renders rather than rebuilt.
            if (_tipInput == null)
            {
                _tipInput = Ux.Input(Ux.Id("pos-tip-ticket-input"), b.Tip);
                _tipInput.TextChanged += (_, _) =>
                {
                    // Text is pushed only while the tip is custom and differs from the stored
                    // text, which stops the sync below from echoing back.
                    if (_ui.TicketTip is { Custom: true } t && t.CustomText != (_tipInput.Text ?? ""))
                    {
                        Ctl.SetTicketTip(t with { CustomText = _tipInput.Text ?? "" });
                    }
                };
            }
            // Text is written only when it differs, which avoids needless TextChanged events on
            // each render.
            if ((_tipInput.Text ?? "") != tip.CustomText)
            {
                _tipInput.Text = tip.CustomText;
            }
            (_tipInput.Parent as Panel)?.Children.Remove(_tipInput);
            // The reused input is first detached from the previous render's panel, since an
            // Avalonia control can have only one parent.
            block.Children.Add(_tipInput);
        }
        block.Margin = new Thickness(0, 8, 0, 0);
        return Ux.Group("pos-tip-section-ticket", block, b.Tip);
    }

    private void ArmTicketTip()
    {
        // Nothing is handed to payment unless tips are on and some tip is set.
        if (PosTicketBlocks.TipsOn(_ui) && _ui.TicketTip.Any)
        {
            PaymentView.ArmTicketTip(_ui.TicketTip);
        }
    }

    /// <summary>
    /// Combines the lock setting, whether the ticket targets an existing order outside draft mode,
    /// whether the line is a session line, the hall-admin right and any precheck hold into one
    /// mark.
    /// </summary>
    private PosSentLineMark SentMark(GarvoraOrders.Taking.TicketLine line)
        => PosTicketBlocks.LineMark(
            PosTicketBlocks.SentLockOn(_ui.View),
            _ui.TargetOrder != null && !_ui.DraftMode,
            Ctl.IsSessionLine(line.LineId),
            Session.CanHallAdmin,
            PosTicketBlocks.PrecheckHolds(_ui));

    // TableGuestBill v1.14.0 otherMemberQtyChip rule: locked quantity gets a neutral pill + tooltip.
    private Avalonia.Controls.Control LockedQty(GarvoraOrders.Taking.TicketLine line)
    {
        var chip = NeutralPill(PosTicketBlocks.LockedQty(line.Quantity));
        chip.MinWidth = TopMinHeight;
        chip.VerticalAlignment = VerticalAlignment.Center;
        // The tooltip and the group's accessible label use the same lock text.
        Avalonia.Controls.ToolTip.SetTip(chip, Tb.SentLock);
        return Ux.Group("pos-qty-locked-" + line.LineId, chip, Tb.SentLock);
    }

    /// <summary>TicketSheets dockRowLayout — web dock row only for laid-out screens that show a pay button.</summary>
    private bool WebDockOn(PosTicketDockPlan plan, bool openable = false)
        => !openable && Scr.HasLayout && !plan.CompactPay && TakingScreen.SubmitKindOf(_ui, ServiceMode) != SubmitKind.MarkReady && TakingScreen.ShowsPayButton(_ui, ServiceMode);
}
