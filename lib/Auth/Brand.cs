using System.Text.Json.Nodes;

namespace Garvora.Auth;

/// <summary>Бренд, который облако отдаёт при входе: адреса API, ленты, хранилища и веб-кабинета.</summary>
public sealed record Brand(
    string Domain,
    string ApiBase,
    string WsUrl,
    string StorageBase,
    string DataBucket,
    string OrdersBucket,
    string ImagesBase,
    string AdminWebBase)
{
    /// <summary>До первого входа: адресов нет.</summary>
    public static readonly Brand None = new("", "", "", "", "", "", "", "");

    internal static Brand From(JsonNode json)
    {
        string S(string name) => (string?)json[name] ?? "";
        return new Brand(S("domain"), S("apiBase"), S("wsUrl"), S("storageBase"), S("dataBucket"), S("ordersBucket"),
            S("imagesBase"), S("adminWebBase"));
    }
}
