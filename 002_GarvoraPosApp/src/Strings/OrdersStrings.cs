#pragma warning disable CS1591

using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Pos.App.Strings;

/// <summary>
/// Localizable strings of the orders account — online orders, open bills and order statuses.
/// </summary>
public static class OrdersStrings
{
    /// <summary>The shared table for the orders account.</summary>
    public static readonly GarvoraStringTable Table = new(typeof(OrdersStrings).Assembly, ResourceBaseName, "orders");

    /// <summary>
    /// Every property runs its table lookup on each read, so a language switch shows on the next
    /// read. A format passes each value under its parameter's name, and the resource text holds a
    /// placeholder of exactly that name.
    /// </summary>
    public static string AcceptOrder => Table.Get("AcceptOrder");
    public static string BillKindDelivery => Table.Get("BillKindDelivery");
    public static string BillKindDineIn => Table.Get("BillKindDineIn");
    public static string BillKindLabel => Table.Get("BillKindLabel");
    public static string BillKindOnline => Table.Get("BillKindOnline");
    public static string BillKindTakeout => Table.Get("BillKindTakeout");
    public static string DialogKeep => Table.Get("DialogKeep");
    public static string FlashSentToKitchen => Table.Get("FlashSentToKitchen");
    public static string NoStaffAccess => Table.Get("NoStaffAccess");
    public static string OpenBillsEmpty => Table.Get("OpenBillsEmpty");
    public static string OpenBillsMenu(object count) => Table.Format("OpenBillsMenu", ("count", count));
    public static string OpenBillsTitle => Table.Get("OpenBillsTitle");
    public static string ReasonCashierError => Table.Get("ReasonCashierError");
    public static string ReasonDishDefect => Table.Get("ReasonDishDefect");
    public static string ReasonGuestDecline => Table.Get("ReasonGuestDecline");
    public static string ReasonLabel => Table.Get("ReasonLabel");
    public static string ReasonLongWait => Table.Get("ReasonLongWait");
    public static string ReasonPlaceholder => Table.Get("ReasonPlaceholder");
    public static string ReasonTestTraining => Table.Get("ReasonTestTraining");
    public static string RejectOrder => Table.Get("RejectOrder");
    public static string StatusAwaitingPickup => Table.Get("StatusAwaitingPickup");
    public static string StatusCancelled => Table.Get("StatusCancelled");
    public static string StatusCompleted => Table.Get("StatusCompleted");
    public static string StatusDelivering => Table.Get("StatusDelivering");
    public static string StatusInProgress => Table.Get("StatusInProgress");
    public static string StatusNew => Table.Get("StatusNew");
    public static string StatusPaid => Table.Get("StatusPaid");
    public static string StatusReady => Table.Get("StatusReady");

    private const string ResourceBaseName = "Garvora.Pos.App.Strings.OrdersStrings";

    /// <summary>Registers the table as the assembly loads, before anything reads it.</summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
