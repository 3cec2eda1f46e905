using System.IO;

namespace Garvora.Pos.App.Session;

public sealed partial class PosSession
{
    /// <summary>The signed-in account's own data folder under the data root (created on first use); null when signed out.</summary>
    public string? AccountDataDir()
    {
        if (Auth.Sessions.CacheAccountKey is not { Length: > 0 } key) return null;
        var dir = Path.Combine(DataRoot, "accounts", key);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
