using Garvora.RemoteSession;
using Garvora.RemoteSession.Coordinator;
using Garvora.UI.Strings;
using System;

namespace Garvora.Pos.App.Remote;

public static class RemoteSupportTexts
{
    public static string OperatorLabel(RemoteUiState.Hosting s)
    {
        var name = string.IsNullOrWhiteSpace(s.Operator) ? RemoteSupportStrings.SupportOperatorUnknown : s.Operator;
        // Operators of kind "garvora" are shown without a firm.
        if (s.OperatorKind == "garvora") return RemoteSupportStrings.SupportOperatorGarvora(name);
        return string.IsNullOrWhiteSpace(s.Firm) ? name : name + " · " + s.Firm;
    }

    public static string RequesterLabel(IncomingRequest r)
    {
        var name = r.OperatorName;
        if (r.OperatorKind == "garvora") return RemoteSupportStrings.SupportOperatorGarvora(string.IsNullOrWhiteSpace(name) ? RemoteSupportStrings.SupportOperatorUnknown : name);
        // With no name, an "account" requester reads as a colleague. Anything else reads as
        // unknown.
        if (string.IsNullOrWhiteSpace(name))
            return r.OperatorKind == "account" ? RemoteSupportStrings.RequestColleague : RemoteSupportStrings.SupportOperatorUnknown;
        return string.IsNullOrWhiteSpace(r.OperatorFirm) ? name : name + " · " + r.OperatorFirm;
    }

    /// <summary>
    /// Unrecognised reasons and codes fall back to the generic text.
    /// </summary>
    public static string EndText(string reason) => reason switch
    {
        "offer_expired" => RemoteSupportStrings.SupportEndOfferExpired,
        "client_cancel" => RemoteSupportStrings.SupportEndClientCancel,
        "operator_end" => RemoteSupportStrings.SupportEndOperator,
        "expired" => RemoteSupportStrings.SupportEndExpired,
        "revoked" => RemoteSupportStrings.SupportEndRevoked,
        _ => RemoteSupportStrings.SupportEndOther,
    };

    public static string FailText(string code) => code switch
    {
        "remote_busy" => RemoteSupportStrings.SupportFailBusy,
        "unauthorized" => RemoteSupportStrings.SupportFailSignin,
        "network" => RemoteSupportStrings.SupportFailNetwork,
        "request_gone" => RemoteSupportStrings.SupportFailRequestGone,
        _ => RemoteSupportStrings.SupportFailOther,
    };

    public static string Scope(string scope)
        => scope == "manage" ? RemoteSupportStrings.SupportScopeManage : RemoteSupportStrings.SupportScopeRead;

    public static string Mmss(long ms)
    {
        // Rounds up to whole seconds and clamps negatives to zero. For example, 1 → "0:01", 60_001
        // → "1:01", -5 → "0:00". Minutes never wrap, so 3_600_000 → "60:00".
        var total = (Math.Max(0, ms) + 999) / 1000;
        return $"{total / 60}:{total % 60:00}";
    }

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static bool ShowExtend(RemoteUiState.Hosting s, long now)
        => s.CanExtend && s.ExpiresAt - now < 600_000;
}
