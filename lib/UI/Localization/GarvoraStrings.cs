namespace Garvora.UI.Localization;

/// <summary>
/// Every account's string table, registered by its assembly as it loads, found by account name.
/// </summary>
public static class GarvoraStrings
{
    private static readonly Dictionary<string, GarvoraStringTable> Tables = new(StringComparer.Ordinal);

    /// <summary>Registers the table under its account; a second table of one account replaces the first.</summary>
    public static void Register(GarvoraStringTable table)
    {
        lock (Tables)
            Tables[table.Account] = table;
    }
}
