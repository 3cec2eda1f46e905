using Garvora.Pos.Catalog;
using Xunit;

namespace Garvora.Tests.UI;

public class AdaptiveFitTests
{
    private static readonly Dictionary<string, double> None = new();

    [Fact]
    public void A_row_that_fits_hides_nothing_and_an_overflow_keeps_room_for_More_and_the_order()
    {
        var items = new[] { new PosFitItem("a", 100), new PosFitItem("b", 100), new PosFitItem("c", 100) };
        Assert.Empty(PosAdaptiveFit.FitRow(items, 300, 80, 1, 0, None).Overflow);
        // 250 holds a and b, but not with the 80-wide More: b and everything after it go under More.
        Assert.Equal(["b", "c"], PosAdaptiveFit.FitRow(items, 250, 80, 1, 0, None).Overflow);
        // A second line takes b beside More; c would need a third.
        Assert.Equal(["c"], PosAdaptiveFit.FitRow(items, 190, 80, 2, 0, None).Overflow);
    }

    [Fact]
    public void A_kept_item_stays_even_when_an_earlier_one_goes_under_More()
    {
        var items = new[] { new PosFitItem("a", 100), new PosFitItem("b", 100), new PosFitItem("pay", 100) };
        var kept = new Dictionary<string, double> { ["pay"] = 100 };
        Assert.Equal(["b"], PosAdaptiveFit.FitRow(items, 290, 80, 1, 0, kept).Overflow);
    }
}
