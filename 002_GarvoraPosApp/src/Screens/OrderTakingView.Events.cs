/*
 * Wires the order-taking view's event handlers and holds two small layout panels. Loading
 * subscribes to controller, session, shell and theme events and starts the schedule timer, and
 * unloading undoes each of those, so the two lists must be kept in step. Timer and text handlers
 * pass input to the controller or queue a render. Size handlers refit the head, bar extras, rows
 * and pad. One panel fills equal-width columns in the order children are added, and the other
 * wraps header children onto lines using the shared flow rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Host;
using Garvora.Pos.Taking;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Gives the unavailable text only for a custom button id whose action in the current design is
    /// disabled. A missing design, an id absent from Actions, or an enabled action all give null.
    /// </summary>
    private string? CustomButtonUnavailable(string id)
    {
        if (PosCustomButtons.IsId(id)
            && DesignNow is { } k && k.Actions.GetValueOrDefault(id) is { Enabled: false })
        {
            return Tpl.Unavailable;
        }
        return null;
    }

    private void OnSearchTextChanged(object? a, TextChangedEventArgs b) => OnSearchInput();
    /// <summary>
    /// The price date is refreshed on every tick, but a render is queued only when the menu has
    /// schedules.
    /// </summary>
    private void OnScheduleTick(object? a, EventArgs b) { Ctl.RefreshPriceDate(); if (TakingScreen.HasMenuSchedules(_ui)) QueueRender(); }
    /// <summary>
    /// Stopping the timer makes each pause in typing run the query once; null text is searched as
    /// empty.
    /// </summary>
    private void OnSearchTimerTick(object? a, EventArgs b) { _searchTimer.Stop(); ApplyQuery(_search.Text ?? ""); }
    private void OnOrderNotesChanged(object? a, TextChangedEventArgs b)
    {
        // Set while the view writes the box itself, so the controller is not sent back its own
        // value.
        if (_syncingNotes) return;
        var v = _orderNotes.Text ?? "";
        // Empty text clears the notes to null rather than storing an empty string.
        Ctl.SetOrderNotes(v.Length > 0 ? v : null);
    }
    /// <summary>
    /// Expires the undo offer: dropping _undo and redrawing the ticket removes it from view.
    /// </summary>
    private void OnUndoTimerTick(object? a, EventArgs b) { _undoTimer.Stop(); _undo = null; RenderTicket(); }
    private void OnMenuSizeChanged(object? a, SizeChangedEventArgs e)
    {
        // Only width changes matter here; height-only changes are ignored.
        if (e.WidthChanged) OnMenuWidth();
    }
    private void OnRowsSizeChanged(object? a, SizeChangedEventArgs b) => CheckRowsFit();
    private void OnViewSizeChanged(object? a, SizeChangedEventArgs e)
    {
        // The head is re-rendered only when the merged state actually differs from the shell's.
        if (HeadMergedNow != _shell.HeadMerged) RenderHead();
        FitBarExtras();
        // Crossing the short height asks for the other pad.
        if (e.HeightChanged && !_wide
            && _ui.View.Screen.Pad != null)
        {
            var ply = e.PreviousSize.Height;
            // This compares which side of 480 the old and new heights fall on. For example, 500 to
            // 470 gives false versus true, so a render is queued. A previous height of 0 counts as
            // not short, so a first layout under 480 also renders.
            if ((ply > 0 && ply < 480) != e.NewSize.Height < 480) QueueRender();
        }
        ApplyWidth();
        CheckRowsFit();
        // The pad is refitted only after width and rows are applied, and only when the width
        // changed.
        if (e.WidthChanged) OnPadWidth();
    }
    private void OnViewLoaded(object? _, RoutedEventArgs e)
    {
        // When the screen size changed, view settings are reapplied before the first render below.
        if (Session.RefreshScreenSize()) Ctl.ReapplyViewSettings();
        Ctl.Taking.Changed += OnTaking;
        _scheduleTimer.Start();
        Session.Network.Online.Changed += OnOnline;
        Session.SyncStatus.Changed += OnSync;
        Session.Lan.Source.Changed += OnFeedSource;
        _shell.ViewSettingsChanged += OnViewSettings;
        _shell.Models.Shift.State.Changed += OnCommandInputs;
        Session.Operator.Changed += OnCommandInputs;
        Session.Operator.Changed += OnForeignInputs;
        Session.Monitor.OrdersChanged += OnCommandInputs;
        _shell.Models.TipAfter.State.Changed += OnCommandInputs;
        Session.Monitor.OrdersChanged += OnStaleInputs;
        GarvoraTheme.Changed += OnUiTheme;
        // Key, text and scan handlers attach only outside design mode; unloading removes them
        // either way.
        if (!DesignActive)
        {
            _shell.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
            // Tunnel routing lets the shell see input before children. Passing true also delivers
            // text input that a child already handled.
            _shell.AddHandler(InputElement.TextInputEvent, OnTyped, RoutingStrategies.Tunnel, true);
            _taking.AttachScans(OnScanResult, KeypadMacro);
        }
        Ctl.ComboAddRequested += OnComboAddRequested;
        AttachNumpad();
        ApplyWidth();
        Render();
        // Focus is taken only when the shell shows no sheets, so an open sheet keeps it.
        if (!_shell.HasSheets) Focus();
    }

    private void OnViewUnloaded(object? _, RoutedEventArgs e)
    {
        // Releases the head this view merged into the shell, so it does not outlive the view.
        if (_shell.HeadMerged) _shell.MergeHead(null);
        _scheduleTimer.Stop();
        Ctl.Taking.Changed -= OnTaking;
        Session.Network.Online.Changed -= OnOnline;
        Session.SyncStatus.Changed -= OnSync;
        Session.Lan.Source.Changed -= OnFeedSource;
        _shell.ViewSettingsChanged -= OnViewSettings;
        _shell.Models.Shift.State.Changed -= OnCommandInputs;
        Session.Operator.Changed -= OnCommandInputs;
        Session.Operator.Changed -= OnForeignInputs;
        Session.Monitor.OrdersChanged -= OnCommandInputs;
        _shell.Models.TipAfter.State.Changed -= OnCommandInputs;
        Session.Monitor.OrdersChanged -= OnStaleInputs;
        Ctl.ComboAddRequested -= OnComboAddRequested;
        DetachNumpad();
        GarvoraTheme.Changed -= OnUiTheme;
        _shell.RemoveHandler(InputElement.KeyDownEvent, OnKey);
        _shell.RemoveHandler(InputElement.TextInputEvent, OnTyped);
        _taking.DetachScans();
    }

    private void SelectDefaultGuest() => Ctl.SelectGuest(0);
    private void ShowGuestBill() => ShowGuestBillAsync();
    private void ToggleCustomTip() => Ctl.SetTicketTip(PosTicketBlocks.ToggleCustom(_ui.TicketTip));

    // View recomputes from this, so the box's own change is the trigger and no second
    // render is asked.
    private void OnTipInputChanged(object? _, TextChangedEventArgs __)
    {
        // Compares before writing, so when the view sets the box text from state the handler does
        // not send the same tip again.
        if (_ui.TicketTip is { Custom: true } t && t.CustomText != (_tipInput.Text ?? ""))
            Ctl.SetTicketTip(t with { CustomText = _tipInput.Text ?? "" });
    }

    internal sealed record DesignCategoryLevelInfo(
        IReadOnlyList<CdnCategory> Kids,
        IReadOnlyList<CdnCategory> Trail,
        bool PlaceHas);

    /// <summary>
    /// Columns are created on the first Add, all equal star widths, and rows are added as needed.
    /// </summary>
    private sealed class UniformGrid2
    {
        private readonly int _cols;
        private int _n;
        public Grid Panel { get; }
        public UniformGrid2(int cols)
        {
            _cols = cols;
            Panel = new Grid { Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        }
        public void Add(Control el)
        {
            if (_n == 0)
                for (var i = 0; i < _cols; i++)
                    Panel.ColumnDefinitions.Add(new ColumnDefinition
                        { Width = new GridLength(1, GridUnitType.Star) });
            // With 3 columns, the fifth element (_n is 4) lands in row 1, column 1, with margins
            // of 3 left, 6 top, 3 right.
            var row = _n / _cols;
            if (row >= Panel.RowDefinitions.Count)
                Panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Outer edges get no margin, and inner gutters get 3 on each side, giving 6 between
            // columns. Rows after the first get a 6 top gap.
            el.Margin = new Avalonia.Thickness(_n % _cols == 0 ? 0 : 3, row == 0 ? 0 : 6,
                _n % _cols == _cols - 1 ? 0 : 3, 0);
            el.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetRow(el, row);
            Grid.SetColumn(el, _n % _cols);
            Panel.Children.Add(el);
            _n++;
        }
    }

    // A horizontal line of children broken into lines by the shared header flow rule.
    // It puts each child on its line and says how many lines there are.
    private sealed class HeaderFlowRow : Panel
    {
        /// <summary>
        /// Holds min width and grow flag per child, matched to Children by index.
        /// </summary>
        private readonly List<(double, bool)> _spec = new();
        /// <summary>
        /// Filled by measure and read by arrange, so arrange uses the last measured places.
        /// </summary>
        private readonly List<Rect> _rects = new();
        public void Add(Control el, double min = 0, bool grow = false)
        {
            el.VerticalAlignment = VerticalAlignment.Center;
            Children.Add(el);
            _spec.Add((min, grow));
        }
        protected override Size MeasureOverride(Size available)
        {
            var inf = new Size(double.PositiveInfinity, double.PositiveInfinity);
            var items = new List<PosFlowItem>(Children.Count);
            for (var i = 0; i < Children.Count; i++)
            {
                Children[i].Measure(inf);
                items.Add(new PosFlowItem(Children[i].DesiredSize.Width, _spec[i].Item1, _spec[i].Item2));
            }
            // Infinite width asks for the one-line width it is measured at.
            var avail = double.IsInfinity(available.Width)
                ? items.Sum(x => Math.Max(x.Width, x.MinWidth)) + 8 * Math.Max(0, items.Count - 1)
                : available.Width;
            // Two passes: the first measures each child unbounded, the second at the
            // width it was placed at, so a wrapping label learns its line count.
            var places = PosWebLayouts.HeaderFlow(items, avail, 8);
            // Line indexes start at 0, so the count is the highest index plus one. No children
            // gives 0 lines and a height of 0.
            var lines = places.Count == 0 ? 0 : places.Max(p => p.Line) + 1;
            var heights = new double[lines];
            for (var i = 0; i < Children.Count; i++)
            {
                Children[i].Measure(new Size(places[i].Width, double.PositiveInfinity));
                heights[places[i].Line] = Math.Max(heights[places[i].Line], Children[i].DesiredSize.Height);
            }
            var tops = new double[lines];
            // Lines stack with the same 8 gap used between children on a line.
            for (var l = 1; l < lines; l++) tops[l] = tops[l - 1] + heights[l - 1] + 8;
            _rects.Clear();
            for (var i = 0; i < Children.Count; i++)
            {
                var p = places[i];
                var height = Children[i].DesiredSize.Height;
                // Centered on its line, where the children really are, not where the
                // leading's half-lines would put the text.
                _rects.Add(new Rect(p.X, tops[p.Line] + (heights[p.Line] - height) / 2, p.Width, height));
            }
            // Publishes the line count as an automation item status such as "lines=2".
            Avalonia.Automation.AutomationProperties.SetItemStatus(this,
                "lines=" + lines.ToString(CultureInfo.InvariantCulture));
            var height2 = lines == 0 ? 0 : tops[lines - 1] + heights[lines - 1];
            // Claims the whole available width, not just the widest line.
            return new Size(avail, height2);
        }
        protected override Size ArrangeOverride(Size final)
        {
            // Bounded by both counts, so children added since the last measure are not arranged
            // from a missing rect.
            for (var i = 0; i < Children.Count && i < _rects.Count; i++)
                Children[i].Arrange(_rects[i]);
            return final;
        }
    }

    private sealed partial record MenuKey(
        IReadOnlyList<CdnCategory> Categories, IReadOnlyList<CdnCategory> Nodes,
        bool Loading, bool Failed,
        string Location, PosLayout Layout, PosCategoryNavMode Nav, string ActiveId,
        bool Subtree, string Query, string OffSchedule, string Arrange,
        PosTileLook Look, double TileW, int ListCols = 1);
}
