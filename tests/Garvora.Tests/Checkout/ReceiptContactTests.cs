/*
 * Checks how a receipt contact typed on the pay sheet is read for a given country, upper or lower
 * case. A Russian number written with a leading 8, or as the ten digits alone, becomes a +7
 * number, and one that is too short is refused. A number with its own + keeps its country code.
 * Emails are trimmed and lowercased, an address with no dotted domain is refused, and letters in a
 * number give null.
 */
using Garvora.Pos.Money;
using Xunit;

namespace Garvora.Tests.Checkout;

public sealed class ReceiptContactTests
{
    [Fact]
    public void ContactTypedOnThePaySheetIsReadAsTheCountryWritesIt()
    {
        Assert.Equal(new ReceiptContact(ReceiptContactKind.Phone, "+79001234567"), ReceiptSendRules.Parse("8 (900) 123-45-67", "RU"));
        Assert.Equal(new ReceiptContact(ReceiptContactKind.Phone, "+79001234567"), ReceiptSendRules.Parse("900 123 45 67", "ru"));
        Assert.Null(ReceiptSendRules.Parse("790012345", "RU"));
        Assert.Equal("+4930123456", ReceiptSendRules.Parse("+49 30 123456", "RU")!.Value);
        Assert.Equal(new ReceiptContact(ReceiptContactKind.Email, "anna@mail.ru"), ReceiptSendRules.Parse(" Anna@Mail.ru ", "RU"));
        Assert.Null(ReceiptSendRules.Parse("anna@localhost", "RU"));
        Assert.Null(ReceiptSendRules.Parse("900-ABC", "RU"));
    }
}
