using Avalonia;
using Avalonia.Controls;
namespace Garvora.Pos.App.Screens;

/// <summary>The menu toolbar: the search field and the chip group share one line. The group is measured
/// against the width left after the search field's minimum, and the search field takes what the group
/// leaves over.</summary>
internal sealed class PosMenuToolbarPanel : Panel
{
	/// <summary>Width kept free for the search field when the chip group is measured.</summary>
	public double SearchMin { get; init; } = 160;

	protected override Size MeasureOverride(Size available)
	{
		// With fewer than two children nothing is laid out. Child 0 is the search field and child
		// 1 is the chip group.
		if (Children.Count < 2) {
			return default(Size);
		}
		var search = Children[0];
		var group = Children[1];
		var cap = available.Width;
		// Unbounded width leaves nothing to share, so both children are measured unbounded and the
		// panel reports their sum.
		var unbounded = double.IsInfinity(cap);
		// The group is measured first so the search field gets exactly the remainder.
		group.Measure(new Size(unbounded ? cap : Math.Max(0, cap - SearchMin), available.Height));
		var gw = group.DesiredSize.Width;
		search.Measure(new Size(unbounded ? cap : Math.Max(0, cap - gw), available.Height));
		var height = Math.Max(search.DesiredSize.Height, group.DesiredSize.Height);
		var w = unbounded ? search.DesiredSize.Width + gw : cap;
		return new Size(w, height);
	}

	protected override Size ArrangeOverride(Size final)
	{
		if (Children.Count < 2) {
			return final;
		}
		var search = Children[0];
		var group = Children[1];
		// The group sits at the right, at its desired width, capped to the panel. Search fills the
		// left, e.g. 600 wide with a 420 group gives search 180.
		var w = Math.Min(group.DesiredSize.Width, final.Width);
		var sw = Math.Max(0, final.Width - w);
		search.Arrange(new Rect(0, 0, sw, final.Height));
		group.Arrange(new Rect(sw, 0, w, final.Height));
		return final;
	}
}
