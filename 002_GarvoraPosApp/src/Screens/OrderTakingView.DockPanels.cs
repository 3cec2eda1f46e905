/*
 * Lays out the save-and-pay area of a docked order panel: an optional row of command controls, a
 * save control, and a pay control whose label may stack onto two lines. DockPayLabel measures its
 * two text blocks at unbounded size and switches from one line to two when the offered width is
 * below its single-line width. DockFlowRow measures save and pay, reads where the last command
 * line ends, and asks PosWebLayouts.DockFlow where save and pay go. It stores the resulting
 * rectangles during measure and applies them in arrange, so arrange depends on a preceding
 * measure. The chosen layout is also published as an automation item status.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    private sealed partial record MenuKey;

    /// <summary>
    /// Measure and arrange read Children[0] as the label and Children[1] as the sum, so the
    /// constructor's order and count must stay.
    /// </summary>
    private sealed class DockPayLabel : Panel
    {
        private const double Gap = 8;
        private bool _two;

        public DockPayLabel(string label, string sum)
        {
            Children.Add(new TextBlock { Text = label });
            Children.Add(new TextBlock { Text = sum });
        }

        public double WideWidth { get; private set; }

        public double NarrowWidth { get; private set; }

        protected override Size MeasureOverride(Size available)
        {
            var inf = Size.Infinity;
            var l = Children[0];
            var r = Children[1];
            l.Measure(inf);
            r.Measure(inf);

            WideWidth = l.DesiredSize.Width + Gap + r.DesiredSize.Width;
            NarrowWidth = Math.Max(l.DesiredSize.Width, r.DesiredSize.Width);
            // The half-DIP tolerance keeps one line when the width matches up to rounding: label
            // 60 and sum 40 give WideWidth 108, so 107.6 stays on one line and 107.4 stacks.
            _two = available.Width < WideWidth - 0.5;

            if (!_two)
            {
                return new Size(WideWidth, Math.Max(l.DesiredSize.Height, r.DesiredSize.Height));
            }

            // Stacked size is the wider block's width and the two heights added together.
            return new Size(NarrowWidth, l.DesiredSize.Height + r.DesiredSize.Height);
        }

        protected override Size ArrangeOverride(Size final)
        {
            var l = Children[0];
            var r = Children[1];
            var ld = l.DesiredSize;
            var rd = r.DesiredSize;

            if (_two)
            {
                // The stacked pair is centred vertically and each line horizontally; Math.Max pins
                // them to 0 when the final size is smaller than the content.
                var top = Math.Max(0, (final.Height - ld.Height - rd.Height) / 2);
                l.Arrange(new Rect(Math.Max(0, (final.Width - ld.Width) / 2), top, ld.Width, ld.Height));
                r.Arrange(new Rect(Math.Max(0, (final.Width - rd.Width) / 2), top + ld.Height, rd.Width, rd.Height));
            }
            else
            {
                // The single row is centred as a whole, and each block is centred vertically
                // within the taller of the two heights.
                var x = Math.Max(0, (final.Width - WideWidth) / 2);
                var rowH = Math.Max(ld.Height, rd.Height);
                var y = Math.Max(0, (final.Height - rowH) / 2);
                l.Arrange(new Rect(x, y + (rowH - ld.Height) / 2, ld.Width, ld.Height));
                r.Arrange(new Rect(x + ld.Width + Gap, y + (rowH - rd.Height) / 2, rd.Width, rd.Height));
            }

            return final;
        }
    }

    private sealed class DockFlowRow : Panel
    {
        private const double PayGap = 8;
        private readonly Control? _cmds;
        private readonly Control _save;
        private readonly Control _pay;
        private readonly DockPayLabel? _label;
        private Rect _cmdsRect;
        private Rect _saveRect;
        private Rect _payRect;
        private string _status = "";

        public DockFlowRow(Control? cmds, Control save, Control pay, DockPayLabel? label)
        {
            _cmds = cmds;
            _save = save;
            _pay = pay;
            _label = label;
            if (cmds is not null)
            {
                cmds.VerticalAlignment = VerticalAlignment.Center;
                Children.Add(cmds);
            }

            Children.Add(save);
            Children.Add(pay);
        }

        /// <summary>
        /// Commands may be a PosFitRow directly or wrapped as a UserControl's content; only then
        /// are last-line metrics available.
        /// </summary>
        private PosFitRow? Fit => _cmds is UserControl u ? u.Content as PosFitRow : _cmds as PosFitRow;

        protected override Size MeasureOverride(Size available)
        {
            var inf = Size.Infinity;
            var width = available.Width;

            _save.Measure(inf);
            _pay.Measure(inf);

            var saveMinW = Math.Max(PosAdaptiveFit.PayMinDip, _save.DesiredSize.Width);
            var totalWide = _pay.DesiredSize.Width;
            // Pay width if its label stacks: pay 200 wide with label WideWidth 108 and NarrowWidth
            // 60 gives 152.
            var totalNarrow = _label is null ? totalWide : totalWide - _label.WideWidth + _label.NarrowWidth;

            if (double.IsInfinity(width))
            {
                // With unbounded width, everything's natural width on one line is used, the
                // commands being measured at infinite size.
                width = (_cmds is null ? 0 : MeasureCmds(inf)) + saveMinW + PayGap + totalWide;
            }

            var cmdH = 0d;
            var lastTop = 0d;
            var lastH = 0d;
            var lastEnd = 0d;
            if (_cmds is not null)
            {
                _cmds.Measure(new Size(width, double.PositiveInfinity));
                cmdH = _cmds.DesiredSize.Height;
                if (Fit is { } fit)
                {
                    lastTop = fit.LastLineTop;
                    lastH = fit.LastLineHeight;
                    lastEnd = fit.LastLineEnd;
                }
                else
                {
                    // Without a PosFitRow, the commands count as one line of their full height,
                    // ending at their desired width.
                    lastH = cmdH;
                    lastEnd = _cmds.DesiredSize.Width;
                }
            }

            var layout = PosWebLayouts.DockFlow(width, lastEnd, saveMinW, totalNarrow, PayGap);

            _save.Measure(new Size(layout.SaveWidth, double.PositiveInfinity));
            _pay.Measure(new Size(layout.PayWidth, double.PositiveInfinity));
            var saveH = _save.DesiredSize.Height;
            var payH = _pay.DesiredSize.Height;

            // Save starts at the top of the last command line when it follows the commands,
            // otherwise below all of them.
            var y = layout.SaveAfterCommands ? lastTop : cmdH;
            // Save and, when beside it, pay share this height; after commands it is at least the
            // last line's height.
            var end = Math.Max(saveH, layout.PayBesideSave ? payH : 0);
            if (layout.SaveAfterCommands)
            {
                end = Math.Max(end, lastH);
            }

            _cmdsRect = new Rect(0, 0, width, cmdH);
            _saveRect = new Rect(layout.SaveX, y, layout.SaveWidth, end);
            var bottom = Math.Max(cmdH, y + end);

            if (layout.PayBesideSave)
            {
                _payRect = new Rect(layout.SaveX + layout.SaveWidth + PayGap, y, layout.PayWidth, end);
            }
            else
            {
                // Pay that does not fit beside save takes a full-width row below everything else.
                _payRect = new Rect(0, bottom, width, payH);
                bottom += payH;
            }

            // Stored here and applied in arrange.
            _status = $"saveAfterCommands={(layout.SaveAfterCommands ? "yes" : "no")} payBesideSave={(layout.PayBesideSave ? "yes" : "no")}";

            return new Size(width, bottom);
        }

        private double MeasureCmds(Size inf)
        {
            _cmds!.Measure(inf);
            return _cmds.DesiredSize.Width;
        }

        protected override Size ArrangeOverride(Size final)
        {
            _cmds?.Arrange(_cmdsRect);
            _save.Arrange(_saveRect);
            _pay.Arrange(_payRect);
            // The status is compared first so an unchanged layout does not rewrite the property.
            if (AutomationProperties.GetItemStatus(this) != _status)
            {
                AutomationProperties.SetItemStatus(this, _status);
            }

            return final;
        }
    }
}
