using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Garvora.Auth;

namespace Garvora.Pos.App.Ui.Kitchen;

/// <summary>Requests to the kitchen print service: print what a saved order needs ("server-amendment" — its changes).</summary>
public static class PosKitchenClient
{
    /// <summary>Sends the request for the order; with no kitchen print address nothing is sent.</summary>
    public static async Task SendRequestAsync(AuthServices auth, string? baseUrl, string orderId, string kind)
    {
        if (string.IsNullOrEmpty(baseUrl)) return;
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/requests")
        {
            Content = new StringContent(new JsonObject { ["orderId"] = orderId, ["kind"] = kind }.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (await auth.Sessions.CurrentIdTokenAsync() is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await auth.Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }
}
