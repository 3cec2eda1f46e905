using Garvora.Pos.OrderKitchen;

namespace Garvora.Pos.App.Session;

public sealed partial class PosSession
{
    private PosKitchenPrint? _kitchenPrint;

    /// <summary>The kitchen print link of the shared terminal (the cloud's kitchen print).</summary>
    public PosKitchenPrint? KitchenPrint => _kitchenPrint ??= new PosKitchenPrint(StaffApi, () => Auth.Sessions.Brand.ApiBase, Log);
}
