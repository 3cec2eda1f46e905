namespace Garvora.Pos;

public sealed partial class PosPrefs
{
    /// <summary>Коды купонов, что касса предлагает одним касанием (pos-prefs.json: "couponomatas": ["…"]).</summary>
    public IReadOnlyList<string> Couponomatas
    {
        get
        {
            lock (_gate)
                return (Root["couponomatas"] as System.Text.Json.Nodes.JsonArray ?? [])
                    .Select(n => ((string?)n)?.Trim() ?? "").Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
