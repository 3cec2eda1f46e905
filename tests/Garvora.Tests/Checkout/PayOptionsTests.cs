using Garvora.Pos.Money;
using Xunit;

namespace Garvora.Tests.Checkout;

public sealed class PayOptionsTests
{
    [Fact]
    public void ForeignCashDonationShortcutAndRoundingPriceTheBillAsTheSheetShowsIt()
    {
        var settings = new PayOptionsSettings([new TenderShortcut("sbp", "СБП", null, "card")],
            [new ForeignCashCurrency("USD", 90, "2026-12-15"), new ForeignCashCurrency("RUB", 1, "2026-12-15")],
            new DonationSettings(true, "Фонд", 100));
        var cash = new PayOptionsContext(settings, new HashSet<string> { "currencyTender", "donationRoundUp" }, "cash", false, false, "RU", "RUB", false);

        // Own currency is not offered as foreign; 1000 at 90 asks 11.12 USD, 12 USD gives 80 back, 11 USD is short.
        Assert.Equal(["USD"], CheckoutPayOptions.Currencies(cash, PaySheetOptions.None).Select(c => c.Code));
        var usd = PaySheetOptions.None with { FxCode = "USD" };
        Assert.Equal(80, CheckoutPayOptions.FxQuote(cash, usd, 1000, "12")!.Change);
        Assert.False(CheckoutPayOptions.FxEnough(cash, usd, 1000, "11"));
        Assert.DoesNotContain("quickCash", CheckoutPayOptions.Sections([], cash, usd, false));

        // Round-up to the fund's next 100; exactly on a step gives nothing.
        var donate = PaySheetOptions.None with { DonateOn = true };
        Assert.Equal(1300, CheckoutPayOptions.Payable(cash, donate, 1234));
        Assert.Equal(1200, CheckoutPayOptions.Payable(cash, donate, 1200));
        Assert.Equal(66, CheckoutPayOptions.Extras(cash, donate, 1234, null)!.Donation);

        // A shortcut pays by its own method and names itself on the payment.
        var sbp = PaySheetOptions.None with { TenderId = "sbp" };
        Assert.Equal("card", CheckoutPayOptions.PayMethod(cash, sbp));
        Assert.Equal("СБП", CheckoutPayOptions.Extras(cash, sbp, 1234, null)!.Custom);

        // Cash rounding to 0.50: to the nearest, or only down.
        Assert.Equal(-0.06, PosCashRounding.Of(1234.56, new PosCashRounding.Rule(0.5, false)));
        Assert.Equal(0.19, PosCashRounding.Of(1234.81, new PosCashRounding.Rule(0.5, false)));
        Assert.Equal(-0.31, PosCashRounding.Of(1234.81, new PosCashRounding.Rule(0.5, true)));
    }
}
