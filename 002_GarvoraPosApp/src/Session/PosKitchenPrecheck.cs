using System.Threading.Tasks;
using Garvora.Auth;

namespace Garvora.Pos.App.Session;

/// <summary>The guest's precheck of a saved order, printed by the kitchen print service.</summary>
public static class PosKitchenPrecheck
{
    public static async Task PrecheckAsync(AuthServices auth, string orderId)
    {
        var brand = await auth.Sessions.BrandAsync();
        await Garvora.Pos.App.Ui.Kitchen.PosKitchenClient.SendRequestAsync(auth, brand.ApiBase.TrimEnd('/') + "/kitchen-print", orderId, "precheck");
    }
}
