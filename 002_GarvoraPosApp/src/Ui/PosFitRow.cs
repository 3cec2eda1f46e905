using Avalonia;
using Avalonia.Controls;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// A wrapping row that hides the children which don't fit in <see cref="MaxLines"/> lines and
/// shows an overflow chip (<see cref="More"/>) in their place.
/// </summary>
public sealed class PosFitRow : Panel
{
    // \u0001 keeps the chip's key apart from the children's keys.
    private const string MoreKey = "\u0001more";
    private bool _showMore;
    public static readonly AttachedProperty<string?> KeyProperty =
        AvaloniaProperty.RegisterAttached<PosFitRow, Control, string?>("Key");
    public static void SetKey(Control e, string key) => e.SetValue(KeyProperty, key);
    public static string? GetKey(Control e) => e.GetValue(KeyProperty);

    public int MaxLines { get; init; } = 1;
    public Control? More { get; init; }            // a child; never measured into the fit
    public bool AlwaysMore { get; init; }          // shown even when nothing overflowed
    public IReadOnlySet<string>? KeepIds { get; init; }  // ids whose widths are always reserved
    public bool CenterLines { get; init; }
    /// <summary>Lay the overflow chip first in the arranged order.</summary>
    public bool MoreFirst { get; set; }
    /// <summary>Where the last laid-out line landed, from the latest measure or arrange pass.
    /// 0/0/0 when nothing laid.</summary>
    public double LastLineTop { get; private set; }
    public double LastLineHeight { get; private set; }
    public double LastLineEnd { get; private set; }

    /// <summary>
    /// The chip is excluded by reference, so it never takes part in the fit as an ordinary item.
    /// </summary>
    private List<Control> Items() => Children.Where(c => c != More).ToList();

    protected override Size MeasureOverride(Size available)
    {
        // Unbounded measure gives each child's natural width, which the fit relies on.
        foreach (var c in Children)
            c.Measure(Size.Infinity);
        var items = Items();
        var moreW = More?.DesiredSize.Width ?? 0;
        // Unkeyed items are keyed "#" plus their index among items, not children. The loop below
        // must build the same key.
        var fitItems = items.Select((c, i) => new PosFitItem(GetKey(c) ?? "#" + i, c.DesiredSize.Width)).ToList();
        // Reserved widths are kept only for ids in KeepIds.
        var widths = fitItems.Where(f => KeepIds?.Contains(f.Id) == true).ToDictionary(f => f.Id, f => f.Width, StringComparer.Ordinal);
        if (AlwaysMore && More != null)
        {
            // With AlwaysMore the chip becomes a reserved item itself. moreW is then zeroed so its
            // width is not counted twice.
            fitItems.Add(new PosFitItem(MoreKey, moreW));
            widths[MoreKey] = moreW;
            moreW = 0;
        }
        var result = PosAdaptiveFit.FitRow(fitItems, available.Width, moreW, MaxLines, 0, widths);
        var hidden = result.Overflow.ToHashSet(StringComparer.Ordinal);
        _hidden.Clear();
        for (var i = 0; i < items.Count; i++)
            if (hidden.Contains(GetKey(items[i]) ?? "#" + i)) _hidden.Add(items[i]);
        Overflow = result.Overflow;
        _showMore = More != null && (AlwaysMore || result.Overflow.Count > 0);

        var desired = Lay(available.Width, arrange: false);
        // The width is clamped to the available width unless that width is unbounded.
        return new Size(double.IsInfinity(available.Width) ? desired.Width : Math.Min(desired.Width, available.Width), desired.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Arrange reuses the hidden set from the latest measure. It does not fit again.
        Lay(final.Width, arrange: true);
        return final;
    }

    private IEnumerable<Control> Shown()
    {
        if (MoreFirst && _showMore && More != null)
            yield return More;
        foreach (var c in Items())
            if (!_hidden.Contains(c)) yield return c;
        if (!MoreFirst && _showMore && More != null)
            yield return More;
    }

    private Size Lay(double width, bool arrange)
    {
        double x = 0, y = 0, lineH = 0, ink = 0;
        var line = new List<(Control c, double x)>();
        void Flush()
        {
            if (arrange)
                foreach (var (c, cx) in line)
                {
                    var ds = c.DesiredSize;
                    // The centring offset is floored, so a child sits on a whole-pixel top.
                    c.Arrange(new Rect(cx, CenterLines ? y + Math.Floor((lineH - ds.Height) / 2) : y, ds.Width, ds.Height));
                }
            line.Clear();
        }
        foreach (var c in Shown())
        {
            var ds = c.DesiredSize;
            // x > 0 keeps an item wider than the row alone on its own line instead of opening an
            // empty one. The 0.5 tolerance absorbs rounding.
            if (x > 0 && x + ds.Width > width + 0.5)
            {
                Flush();
                y += lineH;
                x = 0;
                lineH = 0;
            }
            line.Add((c, x));
            x += ds.Width;
            lineH = Math.Max(lineH, ds.Height);
            ink = Math.Max(ink, x);   // the widest line's reach
        }
        Flush();
        LastLineTop = y;
        LastLineHeight = lineH;
        LastLineEnd = x;
        if (arrange)
            foreach (var c in Children)
                if (_hidden.Contains(c) || (c == More && !_showMore))
                {
                    // A hidden child is switched off, not merely unplaced: zero bounds alone leave it
                    // hit-testable and focusable.
                    c.Arrange(new Rect(0, 0, 0, 0));
                    c.Opacity = 0;
                    c.IsHitTestVisible = false;
                    c.Focusable = false;
                }
                else
                {
                    // Clearing rather than setting to visible values lets styles and defaults
                    // apply again.
                    c.ClearValue(OpacityProperty);
                    c.ClearValue(IsHitTestVisibleProperty);
                    c.ClearValue(FocusableProperty);
                }
        // Height sums every line. Width is the widest line, not the available width.
        return new Size(ink, y + lineH);
    }
    public IReadOnlyList<string> Overflow { get; private set; } = Array.Empty<string>();
    private readonly HashSet<Control> _hidden = new();
}
