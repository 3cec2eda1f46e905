#pragma warning disable CS1591

using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.RemoteSession;

/// <summary>
/// Strings of remote support: the support panel, the request dialog and the indicator bar.
/// </summary>
public static class RemoteSupportStrings
{
    /// <summary>The shared table for the remote account.</summary>
    public static readonly GarvoraStringTable Table = new(typeof(RemoteSupportStrings).Assembly, ResourceBaseName, "remote");

    /// <summary>
    /// Every property runs its table lookup on each read. A format passes its value under the
    /// parameter's name, and the resource text holds a placeholder of exactly that name.
    /// </summary>
    public static string SupportTitle => Table.Get("SupportTitle");
    /// <summary>
    /// Each key is a string literal, not nameof, so renaming a property leaves its lookup key
    /// unchanged, and the resource entry must keep that key.
    /// </summary>
    public static string SupportCodeLabel => Table.Get("SupportCodeLabel");
    public static string SupportHint => Table.Get("SupportHint");
    public static string SupportAllow => Table.Get("SupportAllow");
    public static string SupportStarting => Table.Get("SupportStarting");
    public static string SupportCancel => Table.Get("SupportCancel");
    public static string SupportExtend => Table.Get("SupportExtend");
    public static string SupportOk => Table.Get("SupportOk");
    public static string SupportOperatorUnknown => Table.Get("SupportOperatorUnknown");
    public static string SupportScopeManage => Table.Get("SupportScopeManage");
    public static string SupportScopeRead => Table.Get("SupportScopeRead");
    public static string SupportEndOfferExpired => Table.Get("SupportEndOfferExpired");
    public static string SupportEndClientCancel => Table.Get("SupportEndClientCancel");
    public static string SupportEndOperator => Table.Get("SupportEndOperator");
    public static string SupportEndExpired => Table.Get("SupportEndExpired");
    public static string SupportEndRevoked => Table.Get("SupportEndRevoked");
    public static string SupportEndOther => Table.Get("SupportEndOther");
    public static string SupportFailBusy => Table.Get("SupportFailBusy");
    public static string SupportFailSignin => Table.Get("SupportFailSignin");
    public static string SupportFailNetwork => Table.Get("SupportFailNetwork");
    public static string SupportFailRequestGone => Table.Get("SupportFailRequestGone");
    public static string SupportFailOther => Table.Get("SupportFailOther");
    public static string RequestTitle => Table.Get("RequestTitle");
    public static string RequestTextSelf => Table.Get("RequestTextSelf");
    public static string RequestColleague => Table.Get("RequestColleague");
    public static string RequestAccept => Table.Get("RequestAccept");
    public static string RequestDecline => Table.Get("RequestDecline");

    /// <summary>
    /// Each format takes an object, so a remaining time, a count or a name is handed to
    /// Table.Format as it is.
    /// </summary>
    public static string SupportWaiting(object left) => Table.Format("SupportWaiting", ("left", left));
    public static string SupportActive(object who) => Table.Format("SupportActive", ("who", who));
    public static string SupportLeft(object left) => Table.Format("SupportLeft", ("left", left));
    public static string RequestLeft(object left) => Table.Format("RequestLeft", ("left", left));
    public static string RequestText(object who) => Table.Format("RequestText", ("who", who));
    public static string SupportIndicator(object who) => Table.Format("SupportIndicator", ("who", who));
    public static string SupportIndicatorPaused(object who) => Table.Format("SupportIndicatorPaused", ("who", who));
    public static string SupportOperatorGarvora(object name) => Table.Format("SupportOperatorGarvora", ("name", name));

    /// <summary>
    /// This is a const, so the Table initializer near the top can read it even though it comes
    /// later in the file. A static readonly field here would still be null when Table is built,
    /// because static field initializers run in textual order.
    /// </summary>
    private const string ResourceBaseName = "Garvora.RemoteSession.RemoteSupportStrings";

    /// <summary>Registers the table as the assembly loads, before anything reads it.</summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
