/*
 * Builds the Avalonia controls for each ticket line on the order-taking screen and orders those
 * lines for display. It first resolves a cached list look for the ticket lines. That look supplies
 * the sort order, which fields are shown, the density and the row height. LineRow turns each line
 * into a bordered row with name, extras, price and badges, plus an action area. The action area
 * holds quantity steppers, note, more and remove buttons, arranged as a split, a stacked column, a
 * rail or a web card depending on compactness and the web line view. Clicking a row stores the
 * selected line id and calls RenderTicket, so every row is built again from current state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Timers;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Taking;
using Garvora.Pos.Money.Comp;
using Garvora.UI.Theme;
using Garvora.Pos.Controller;
using Garvora.Pos.Design.Look;
using Garvora.Orders.Logic;
using Garvora.Orders.Taking;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>Kalem satırının bakışı; kaynak yoksa <c>null</c>.</summary>
    private PosListLook? TicketLinesLook
    {
        get
        {
            // The cached look is reused only while the stored key equals the current _ui; any
            // other _ui value rebuilds it.
            if (_linesLook is { Item1: var key, Item2: var look } && key == _ui) return look;
            // Without a current design there is no look, so callers fall back to their defaults:
            // every field shown, lines in added order.
            var look2 = DesignNow is { } s ? PosListViews.Of(s.Design, "ticketLines", DesignPlatform, LookInput, false, DesignListViews["ticketLines"]) : null;
            // A look whose Today flag is set is dropped and treated the same as having no look.
            if (look2 is { Today: true }) look2 = null;
            // The result is cached even when it is null, so a missing look is not looked up again
            // for the same _ui.
            _linesLook = (_ui, look2);
            return look2;
        }
    }

    /// <summary>The ticket's lines in the look's sort: by name, by course (one course as added), else as added. A companion
    /// line (combo part, required add-on) sorts with the line it belongs to, so it stays right after it.</summary>
    private IEnumerable<TicketLine> SortedLines()
    {
        // Own maps a companion line to the first line it is a companion of, and any other line to
        // itself. A companion therefore takes its parent's sort key.
        TicketLine Own(TicketLine l) => _ui.Lines.FirstOrDefault(p => PosOrderController.IsCompanionOf(l, p.LineId)) ?? l;
        // OrderBy is a stable sort, so lines with equal keys keep their added order. With the
        // course sort, a line whose Course is null counts as course 1.
        return TicketLinesLook?.View.Sort switch
        {
            "name" => _ui.Lines.OrderBy(l => Own(l).Name, StringComparer.CurrentCulture),
            "course" => _ui.Lines.OrderBy(l => Own(l).Course ?? 1),
            _ => _ui.Lines,
        };
    }

    /// <summary>Alan gösterim şartı; bakış yoksa hepsi.</summary>
    private static bool LineShows(PosListLook? look, string field) => PosDesignHost.ShowsLineField(look, field);

    /// <summary>Satır eylem düğmesi (–/+/💬/kaldır) kompakt modda sabit dokunma tabanı uyarınca — kalanı tıkanmasın diye.</summary>
    private Avalonia.Controls.Button CompactKey(Avalonia.Controls.Button b, bool compact)
    {
        if (!compact) return b;
        // The target size comes from the Pos.Size.Step resource when it resolves to a double, and
        // from 48 otherwise, passed through TargetDip.
        var t = PosTicketLines.TargetDip(this.TryFindResource("Pos.Size.Step", out var r) && r is double step ? step : 48);
        // Setting both the minimum and the fixed size pins the button to exactly the target, so it
        // neither shrinks nor stretches.
        b.MinWidth = t; b.MinHeight = t; b.Width = t; b.Height = t;
        b.Res(Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, "Pos.FontSize.Body");
        return b;
    }

    /// <summary>Satır notu düğmesi.</summary>
    private Button LineNoteButton(TicketLine line)
    {
        // A note made only of whitespace counts as no note for both the title and the colour.
        var has = !string.IsNullOrWhiteSpace(line.Note);
        // The add text has trailing ellipses, dots and spaces trimmed so that ": " plus the line
        // name can follow it. An example is "Add note: Soup".
        var title = (has ? PosAppStrings.PosTakingLineNoteTitle : PosAppStrings.PosTakingLineNoteAdd.TrimEnd('…', '.', ' ')) + ": " + line.Name;
        // The tooltip and the accessible name share one title, so a screen reader hears what the
        // tooltip shows.
        var b = Ux.Button("💬", Ux.Id("pos-line-note-" + line.LineId), () => OpenLineNote(line.LineId), ButtonKind.Quiet, true);
        ToolTip.SetTip(b, title); AutomationProperties.SetName(b, title);
        b.Padding = new Avalonia.Thickness(0);
        b.Res(Avalonia.Layout.Layoutable.MinWidthProperty, "Pos.Size.Target");
        b.Res(Avalonia.Layout.Layoutable.MinHeightProperty, "Pos.Size.Target");
        // An existing note tints the icon with the accent colour, and an empty one leaves it
        // secondary.
        b.Res(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, has ? "Pos.AccentText" : "Pos.TextSecondary");
        b.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        b.Margin = new Avalonia.Thickness(0, 0, 4, 0);
        return b;
    }

    /// <summary>Eşlik eden satır: düz kalem gibi değil, içerik gibi asılı, girintili «↳» satır.</summary>
    private Avalonia.Controls.Control CompanionLineRow(TicketLine line)
    {
        var name = Ux.Caption("↳ " + line.Name);
        name.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var qty = Ux.Caption(QtyFormat.FormatLineQty(line.Quantity, false));
        qty.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        qty.Margin = new Avalonia.Thickness(8, 0);
        var price = Ux.Caption(Ux.Price(line.LineTotal, _ui.Currency));
        price.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var right = Ux.Row(Ux.Group("pos-companion-qty", qty), price);
        right.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var row = Ux.Split(name, right);
        // The left margin LineRemoveGap indents the companion under its parent line, and the
        // bottom margin of 6 spaces it from the next row.
        row.Margin = new Avalonia.Thickness(LineRemoveGap, 0, 0, 6);
        return Ux.Group("pos-companion-line-" + line.LineId, row, line.Name);
    }

    /// <summary>
    /// Builds the full row for one ticket line, with selection styling, and hands companion lines
    /// to CompanionLineRow.
    /// </summary>
    private Avalonia.Controls.Control LineRow(TicketLine line, bool selected)
    {
        // İçerik bilgisi tüm satırlarda aynı yerde sunulur; her parça koşullu, gizli parça boşluk tutmaz.
        if (line.IsCompanion) return CompanionLineRow(line);
        var content = new StackPanel { VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        var compact = LineRowsCompact;
        var cfg = TicketLinesLook;
        // Gönderilmiş satırın adı kilit işaretiyle yazılır.
        var sent = SentMark(line);
        // Any sent mark other than None prefixes the lock icon and adds the sent-lock tooltip.
        var name = Ux.Text(sent == PosSentLineMark.None ? line.Name : "🔒 " + line.Name, compact ? "Pos.Text.Label" : "Pos.Text.Body", null, true, true);
        if (sent != PosSentLineMark.None) ToolTip.SetTip(name, Tb.SentLock);
        // Weighed lines never get the web card view, because their quantity is a mass shown as
        // plain text.
        var webLine = PosTicketWeb.LineView(compact && WebTicketOrder && !line.SoldByWeight, selected, sent);
        // Card and Locked views put the quantity chip inside the row grid, while Rail and None
        // keep it in the action area.
        var webRow = webLine is PosLineTightView.Card or PosLineTightView.Locked;
        Grid? lead = null;
        if (compact)
        {
            name.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            name.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            name.MaxLines = 2;
            // In compact mode the name sits in a grid. Web rows use three columns (qty chip, name,
            // total) and others use two (name, total).
            lead = new Grid { ColumnDefinitions = new ColumnDefinitions(webRow ? "Auto,*,Auto" : "*,Auto") };
            if (webRow)
            {
                var left = webLine == PosLineTightView.Locked ? LockedQty(line) : QtyChipWeb(line);
                left.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                left.Margin = new Avalonia.Thickness(0, 0, 8, 0);
                lead.Children.Add(left);
                Grid.SetColumn(name, 1);
            }
            lead.Children.Add(name);
            content.Children.Add(lead);
        }
        else
        {
            content.Children.Add(name);
        }
        // Each optional part is added only when the look allows its field and the line has content
        // for it, so hidden parts take no space.
        if (LineShows(cfg, "modifiers") && line.OptionsText() is { Length: > 0 } opts) content.Children.Add(Ux.Caption(opts));
        foreach (var tag in SerialTagsWeb(line)) content.Children.Add(tag);
        var (lKot, lStaff) = LineStaffRowParts(line);
        if (lKot is not null) content.Children.Add(lKot);
        if (lStaff is not null) content.Children.Add(lStaff);
        if (LineShows(cfg, "note") && line.Note?.Trim() is { Length: > 0 } note)
        {
            var noteTb = Ux.Caption(note);
            noteTb.FontStyle = Avalonia.Media.FontStyle.Italic;
            noteTb.Res(Avalonia.Controls.TextBlock.ForegroundProperty, "Pos.AccentText");
            content.Children.Add(noteTb);
        }
        // Allergy text appears only for lines present in _allergyMatches. It is bold and uses the
        // danger tone.
        if (LineShows(cfg, "allergy") && _allergyMatches.TryGetValue(line.LineId, out var allergyMatched))
        {
            var allergyText = Ux.Caption(TakingGuestAllergy.MarkText(allergyMatched, PosAppStrings.PosTakingGuestAllergyContains, _ui.Locale));
            allergyText.Res(Avalonia.Controls.TextBlock.FontWeightProperty, "Pos.Weight.Bold");
            Toned(allergyText, "Pos.DangerText");
            AutomationProperties.SetAutomationId(allergyText, "pos-line-allergy-" + line.LineId);
            content.Children.Add(allergyText);
        }
        if (PosLineComp.Mark(line) is { } compMark) content.Children.Add(Toned(Ux.Caption(compMark), "Pos.AccentText"));
        if (LineShows(cfg, "prep") && LineStatusWeb(line) is { } statusMark) content.Children.Add(statusMark);
        var lineTotal = Ux.Text(Ux.Price(line.LineTotal, _ui.Currency), "Pos.Text.LineTotal", null, false, false);
        // lead exists only in compact mode. There the total joins the name's grid row in a smaller
        // font, and otherwise it stacks under the details.
        if (lead is not null)
        {
            lineTotal.Res(Avalonia.Controls.TextBlock.FontSizeProperty, "Pos.FontSize.Label");
            lineTotal.Margin = new Avalonia.Thickness(8, 0, 0, 0);
            lineTotal.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
            Grid.SetColumn(lineTotal, webRow ? 2 : 1);
            lead.Children.Add(lineTotal);
        }
        else content.Children.Add(lineTotal);
        // A badge needs both the screen setting and the look field. Tapping a badge cycles the
        // line's guest or course through the controller.
        var guestBadge = TakingScreen.LineGuestOn(_ui, O) && LineShows(cfg, "guest");
        var courseBadge = TakingScreen.LineCourseOn(_ui, O) && LineShows(cfg, "course");
        if (guestBadge || courseBadge)
        {
            var badges = new WrapPanel();
            if (guestBadge)
            {
                // A guest number of 0 or less shows the "no guest" text and an unhighlighted
                // badge.
                var chip = "👤 " + (line.GuestNo > 0 ? PosAppStrings.PosTakingGuestChip(line.GuestNo) : PosAppStrings.PosTakingGuestNone);
                badges.Children.Add(Badge(chip, line.GuestNo > 0, Ux.Id("pos-line-guest-" + line.LineId), () => Ctl.CycleLineGuest(line.LineId)));
            }
            if (courseBadge)
            {
                // A null or non-positive course displays as course 1. Only courses above 1 are
                // highlighted, so a line with no course set gets a plain course 1 badge.
                var c = line.Course is > 0 ? line.Course.Value : 1;
                var cTxt = (line.Held ? "🔒 " : "") + CourseName(c) + (line.Held ? " · " + PosAppStrings.PosTakingCourseHeld : "");
                badges.Children.Add(Badge(cTxt, c > 1, Ux.Id("pos-line-course-" + line.LineId), () => Ctl.CycleLineCourse(line.LineId)));
            }
            content.Children.Add(badges);
        }
        // Web satırında ad dışındaki alanlar ızgaranın ikinci satırına taşınır.
        if (webRow && lead is not null && content.Children.Count > 1)
        {
            var extras = content.Children.Skip(1).ToList();
            foreach (var extra in extras) content.Children.Remove(extra);
            var stack = new StackPanel();
            stack.Children.AddRange(extras);
            lead.RowDefinitions = new RowDefinitions("Auto,Auto");
            Grid.SetRow(stack, 1);
            Grid.SetColumn(stack, 1);
            Grid.SetColumnSpan(stack, 2);
            lead.Children.Add(stack);
        }
        // Selecting a line re-renders the whole ticket rather than restyling this row in place.
        var row = Ux.CardButton(content, null, line.Name, () => { _selectedLineId = line.LineId; RenderTicket(); }, null, null, 1);
        row.Role("Pos.ListItem");
        row.Padding = new Avalonia.Thickness(12, 4, 6, 4);
        if (selected)
        {
            row.Res(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "Pos.AccentSoft");
            row.Res(PosVisual.StripeBrushProperty, "Pos.Accent");
            row.Res(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "Pos.OnAccentSoft");
            row.HoldStates("Pos.AccentSoft");
        }
        // Compact rows have no minimum height, comfortable looks use the look's RowHeight, and all
        // other rows use the touch-target resource.
        if (compact) { row.MinHeight = 0; }
        else if (cfg is { Density: "comfortable" }) row.MinHeight = cfg.RowHeight;
        else row.Res(Avalonia.Layout.Layoutable.MinHeightProperty, "Pos.Size.Target");

        // Korunan gönderilmiş satırda adet kilitli gösterilir.
        Avalonia.Controls.Control qtyControl;
        // A guarded sent line gets a locked quantity and, further down, no remove button.
        if (sent == PosSentLineMark.Guarded) qtyControl = LockedQty(line);
        // Tartılarak satışta adet satırın doğal kütlesi: elde indirme yolunu sunan düğme değil, info olarak gösterilir.
        else if (line.SoldByWeight)
        {
            var weight = Ux.Text(QtyFormat.FormatLineQty(line.Quantity, true), "Pos.Text.LineTotal", null, false, false);
            weight.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            weight.Margin = new Avalonia.Thickness(8, 0, 8, 0);
            qtyControl = weight;
        }
        else
        {
            var count = Ux.Text(QtyFormat.FormatQty(line.Quantity), "Pos.Text.LineTotal", null, false, false);
            if (compact) count.Res(Avalonia.Controls.TextBlock.FontSizeProperty, "Pos.FontSize.Body");
            count.MinWidth = 24; count.TextAlignment = Avalonia.Media.TextAlignment.Center; count.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            // Only the decrease button gets an automation id; the increase button passes null.
            var askTexts = PosDiscardAskTexts.For(Session.Locale);
            qtyControl = Ux.Row(
                CompactKey(StepButton("−", askTexts.Decrease, () => Ctl.ChangeLineQty(line.LineId, -1), Ux.Id("pos-line-dec-" + line.LineId)), compact),
                LineQtyButton(line, count),
                CompactKey(StepButton("+", askTexts.Increase, () => Ctl.ChangeLineQty(line.LineId, 1), null), compact));
        }
        var removeBtn = Ux.IconButton("\uE711", PosDiscardAskTexts.For(Session.Locale).RemoveLineName(line.Name), Ux.Id("pos-line-remove-" + line.LineId), () => RemoveWithUndo(line.LineId));
        removeBtn.Res(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "Pos.DangerText");
        removeBtn.HoldStates("Pos.DangerSoft", "Pos.DangerText");
        var lineDivider = new Avalonia.Controls.Border { Width = 1, Margin = new Avalonia.Thickness(8, 8, 7, 8) };
        lineDivider.Res<Avalonia.Controls.Border>(Avalonia.Controls.Border.BackgroundProperty, "Pos.Divider");
        CompactKey(removeBtn, compact);
        // The remove button and its divider are shown only when the look allows removal and the
        // line is not guarded.
        Control[] actions = LineShows(cfg, "remove") && sent != PosSentLineMark.Guarded ? [qtyControl, lineDivider, removeBtn] : [qtyControl];
        var moreBtn = LineMoreButton(line);
        // When there is a more button it goes straight after the quantity control, ahead of the
        // divider and remove button.
        if (moreBtn is not null) actions = [..(actions.Length > 1 ? new[] { actions[0], CompactKey(moreBtn, compact) } : new[] { actions[0], CompactKey(moreBtn, compact) }), ..actions.Skip(1)];
        var moreOpen = _lineMoreId == line.LineId;
        StackPanel editor;
        // For any web line view the editor stays empty, because its controls live in the card grid
        // or in the rail built below.
        if (webLine != PosLineTightView.None) editor = Ux.Row();
        else editor = LineNotesOn && LineShows(cfg, "note") && !moreOpen
            ? Ux.Row([CompactKey(LineNoteButton(line), compact), ..actions])
            : Ux.Row(actions);
        editor.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        // Dar çerçevede satır eski yerleşimle: ad üstte, düzenleme bölmesi altta.
        Control body;
        // A web card row is already complete, since its quantity chip sits inside the grid.
        if (webRow) body = row;
        else if (webLine == PosLineTightView.Rail)
        {
            // The rail docks the note, more and remove buttons to the right and leaves the
            // quantity control on the left. LastChildFill is off so the quantity control keeps its
            // natural width.
            var notesBtn = LineNotesOn && LineShows(cfg, "note") && !moreOpen ? Ux.Row(CompactKey(LineNoteButton(line), compact)) : Ux.Row();
            if (moreBtn is not null) notesBtn.Children.Add(moreBtn);
            if (LineShows(cfg, "remove") && sent != PosSentLineMark.Guarded) notesBtn.Children.Add(removeBtn);
            var rail = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(notesBtn, Dock.Right);
            rail.Children.Add(notesBtn);
            rail.Children.Add(qtyControl);
            AutomationProperties.SetAutomationId(rail, "pos-line-tight-actions");
            var column = new StackPanel();
            column.Children.Add(row);
            column.Children.Add(rail);
            body = column;
        }
        else if (compact)
        {
            editor.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
            var column = new StackPanel();
            column.Children.Add(row);
            column.Children.Add(editor);
            body = column;
        }
        else body = Ux.Split(row, editor);
        var tray = LineMoreTray(line);
        // An open more tray is stacked under whichever body was chosen.
        if (tray is not null) { var stack = new StackPanel(); stack.Children.Add(body); stack.Children.Add(tray); body = stack; }
        // The vertical padding is 1 when compact, 5 with the comfortable density and 3 otherwise,
        // applied above and below.
        var vpad = compact ? 1 : (cfg is { Density: "comfortable" } ? 5 : 3);
        body.Margin = new Avalonia.Thickness(0, vpad, 0, vpad);
        var border = new Avalonia.Controls.Border { Child = body };
        border.Pos("Pos.Divider.Line");
        // Gönderilmiş satır ayrı zeminde gösterilir.
        if (sent != PosSentLineMark.None) border.Res(Avalonia.Controls.Border.BackgroundProperty, "Pos.BgSurfaceAlt");
        // Item status is empty for unsent lines and otherwise "sent=" plus the lower-cased mark
        // name, so a guarded line reports "sent=guarded".
        AutomationProperties.SetItemStatus(border, sent == PosSentLineMark.None ? "" : "sent=" + sent.ToString().ToLowerInvariant());
        return border;
    }
    // Sepet inceldiğinde satır bayrakları kompakt: dokunma taban uyarınca daha küçük kalabilir.
    private bool LinesCompact => PosTicketLines.Compact(_ui.View, TicketCompactNow);
    /// <summary>Çizgi kompaktken ya da bakış yoğunluğu kompaktken kalem satırları kompakttır.</summary>
    private bool LineRowsCompact => LinesCompact || TicketLinesLook is { Density: "compact" };
}
