namespace Garvora.Core.Config;

/// <summary>Контур бренда: от него зависят доступные функции (SMS-чеки, контур облака, язык настроек).</summary>
public enum BrandCircuit
{
    Garvora,
    Business,
    Cis,
    Yc,
    Mined,
}

/// <summary>
/// Адреса бренда, в который вошла касса: API, лента заказов, хранилище и его корзины, админка.
/// Приходит от облака при входе; в коде адресов нет.
/// </summary>
public sealed record BrandConfig(
    string Domain,
    BrandCircuit Circuit,
    string ApiBase,
    string WsUrl,
    string StorageBase,
    string DataBucket,
    string OrdersBucket,
    string ImagesBase,
    string AdminWebBase);
