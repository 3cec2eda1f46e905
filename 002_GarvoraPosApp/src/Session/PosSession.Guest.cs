using System.IO;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Session;

public sealed partial class PosSession
{
    /// <summary>Sale and discount texts in the till's language.</summary>
    public PosSaleTexts SaleTexts => PosSaleTexts.ForLocale(Locale);

    /// <summary>
    /// The signed-in account's data folder on this till (its cached copies, such as receipts-db/); null while
    /// nobody is signed in.
    /// </summary>
    public string? PersonDataDir() =>
        Auth.Sessions.Tokens.Current is null ? null : Path.Combine(DataRoot, "cache");
}
