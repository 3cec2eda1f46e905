namespace Garvora.Auth;

public sealed partial class SessionManager
{
    /// <summary>
    /// Может ли касса сейчас писать в облако от имени входа: есть действующий id-токен. <paramref name="refresh"/> —
    /// без токена вход сперва поднимается заново из хранилища секретов.
    /// </summary>
    public async Task<bool> WriterTrustAsync(bool refresh, CancellationToken ct)
    {
        if (await CurrentIdTokenAsync(ct) is not null) return true;
        if (!refresh) return false;
        await RestoreAsync(ct);
        return await CurrentIdTokenAsync(ct) is not null;
    }
}
