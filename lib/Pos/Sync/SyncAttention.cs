/*
 * Collects the sync queue entries that need a person, together with the status lines for the
 * attention bar. From gives each entry at most one action: rejected and conflicting entries get
 * Ack, quarantined ones Discard, and waiting ones with at least StuckAttempts failed tries Retry.
 * It returns null when no sign-in is needed and no entry qualifies. DiscardConfirm and the button
 * helpers supply the discard-confirmation texts.
 */
using Garvora.Sync;

namespace Garvora.Pos.Sync;

public enum SyncAttentionAction
{
    Retry,
    Ack,
    Discard,
}

/// <summary>Застрявшая запись очереди, как её показывает полоса внимания, и что с ней можно сделать.</summary>
public sealed record SyncAttentionItem(SyncQueueItem Item, string Text, SyncAttentionAction Action, string ActionLabel, string ActionTestId);

/// <summary>
/// Что в очереди синхронизации требует человека: отказы и конфликты облака (признать), отложенные записи
/// (выбросить), записи, которые облако долго не принимает (повторить сейчас), и нужный заново вход.
/// </summary>
public sealed record SyncAttention(IReadOnlyList<string> Lines, IReadOnlyList<SyncAttentionItem> Items)
{
    /// <summary>Сколько неудачных попыток считается застреванием.</summary>
    public const int StuckAttempts = 3;

    /// <summary>null — внимания не нужно.</summary>
    public static SyncAttention? From(SyncStatus status, IReadOnlyList<SyncQueueItem> items, PosText text)
    {
        var list = new List<SyncAttentionItem>();
        foreach (var item in items)
        {
            // The route is shown without RpcHttpTransport.Prefix, and a missing error becomes an
            // empty string.
            var what = text.Format("SyncItemRoute", ("route", item.Route.Replace(RpcHttpTransport.Prefix, "")), ("error", item.Error ?? ""));
            switch (item.Kind)
            {
                case SyncQueueKind.Rejected:
                case SyncQueueKind.Conflict:
                    list.Add(new SyncAttentionItem(item, text.Format(item.Kind == SyncQueueKind.Rejected ? "SyncItemRejected" : "SyncItemConflict", ("item", what)),
                        SyncAttentionAction.Ack, text["SyncAck"], "pos-sync-ack"));
                    break;
                case SyncQueueKind.Quarantined:
                    list.Add(new SyncAttentionItem(item, text.Format("SyncItemQuarantined", ("item", what)),
                        SyncAttentionAction.Discard, text["SyncDiscard"], "pos-sync-discard"));
                    break;
                // A waiting entry with 2 attempts is not listed; at 3 it is offered for retry.
                case SyncQueueKind.Waiting when item.Attempts >= StuckAttempts:
                    list.Add(new SyncAttentionItem(item, text.Format("SyncItemStuck", ("item", what), ("attempts", item.Attempts)),
                        SyncAttentionAction.Retry, Strings.Retry(text), "pos-sync-retry"));
                    break;
            }
        }
        var lines = new List<string>();
        // The sign-in line comes before the stuck-count line.
        if (status.AuthRequired)
        {
            lines.Add(text["SyncAttentionSignIn"]);
        }
        if (list.Count > 0)
        {
            lines.Add(text.Format("SyncAttentionStuck", ("count", list.Count)));
        }
        // The result can be non-null with an empty item list when only sign-in is needed.
        return lines.Count == 0 ? null : new SyncAttention(lines, list);
    }

    public static string KeepButton(PosText text) => text["SyncKeep"];

    public static string DiscardConfirmButton(PosText text) => text["SyncDiscardConfirm"];

    /// <summary>
    /// The creation time is shown in the machine's local zone using the current culture's short "g"
    /// pattern.
    /// </summary>
    public static string DiscardConfirm(SyncQueueItem item, PosText text) =>
        text.Format("SyncDiscardWarning", ("route", item.Route.Replace(RpcHttpTransport.Prefix, "")),
            ("when", DateTimeOffset.FromUnixTimeMilliseconds(item.CreatedAt).ToLocalTime().ToString("g")));

    public static class Strings
    {
        public static string Retry(PosText text) => text["SyncRetry"];
    }
}
