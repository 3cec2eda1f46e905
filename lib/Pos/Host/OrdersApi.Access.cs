/*
 * Gives assembly code the private session manager and HTTP client.
 */
using Garvora.Auth;

namespace Garvora.Pos.Host;

public partial class OrdersApi
{
    internal SessionManager Sessions => _sessions;
    internal HttpClient Http => _http;
}
