namespace Garvora.Auth.Storage;

public sealed partial class CloudStorage
{
    /// <summary>HTTP-клиент облака, через который ходит хранилище (им же ходят API заказов).</summary>
    public HttpClient Http => _http;
}
