using Garvora.Pos.Money;
using Xunit;

namespace Garvora.Tests.Checkout;

public sealed class EqualSplitTests
{
    [Fact]
    public void SharesOfAThousandInThreeSumToTheBillAndFollowAChangedCount()
    {
        long paid = 0;
        var shares = new List<long>();
        for (var i = 1; i <= 3; i++)
        {
            var s = EqualSplit.Share(100_000, paid, 3, i);
            shares.Add(s.ShareMinor);
            paid += s.ShareMinor;
        }
        Assert.Equal([33_334, 33_333, 33_333], shares);
        Assert.Equal(0, EqualSplit.Share(100_000, paid, 3, 3).RemainingMinor);
        // One share paid, then the table decides on four parts: the rest is divided over the three left.
        Assert.Equal(22_222, EqualSplit.Share(100_000, 33_334, 4, 2).ShareMinor);
        Assert.Equal(4, EqualSplit.DefaultParts(0, 4));
    }
}
