/*
 * Declares three session contracts: an owner told when a card terminal charge is approved or
 * cancelled, the checkout flow including holding and releasing the customer screen, and
 * order-taking actions from new tickets and table orders to exchanges and scans.
 */
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.Card;
using Garvora.Pos.Display;
using Garvora.Pos.Scan;

namespace Garvora.Pos.App.Session;

public interface ICardChargeOwner
{
    Task<bool> ApprovedAsync(CardChargeRequest request, string opId, CardTerminalPayment payment, ReaderTip readerTip);
    void Cancelled();
}

public interface IPosCheckout
{
    void Checkout();
    void CheckoutWith(string method);
    void HandOverAfterPay(string orderId, string domainFolder);
    bool IsPaying { get; }
    void HoldCustomerScreen(CustomerScreenInput input);
    void ReleaseCustomerScreen();
}

public interface IPosTaking
{
    void NewTicket();
    void StartOrderAt(TableCode table, string locationId);
    void OpenOrder(OrderSummary order);
    void HandOverAfterPay(OrderSummary order);
    void StartExchange(string refundReceiptId);
    Task<ScanFeedback> HandleScanAsync(string code);
}
