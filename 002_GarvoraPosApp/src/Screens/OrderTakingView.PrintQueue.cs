/*
 * Renders the print-bridge job list and the failed-receipts list of the print-queue dialog, and
 * retries failed receipts. RefreshBridgeAsync reads bridge jobs under the session lifetime,
 * rebuilds bridgeBox and stores the waiting count on the view. RenderFailures rebuilds failNote
 * from Failures() and the shared selected set, dropping selections whose receipts are gone. Row
 * checkboxes and dismiss buttons change state and then call RenderFailures again. RetryAsync uses
 * the retrying flag against re-entry, retries each id in turn, re-renders, shows one banner and
 * asks the view to render.
 */
using System.Linq;
using Avalonia.Controls;
using Garvora.Orders.Bill;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    private sealed partial class PrintQueueDialog
    {
        /// <summary>
        /// Print-queue list refresh
        /// </summary>
        private async Task RefreshBridgeAsync()
        {
            var bridgeBox = this.bridgeBox;

            BridgeJobsRead bridge;
            try
            {
                // When the session lifetime is cancelled the refresh ends here, so the box keeps
                // whatever it showed before.
                bridge = await jobs.ListAsync(view.Session.Life);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // Clearing only after the await keeps the previous list on screen while the read is
            // pending.
            bridgeBox.Children.Clear();
            // Unreachable counts as 0 waiting; a reachable bridge counts its jobs even when it
            // then reports Unsupported. Reachable with 3 jobs gives 3.
            view._pqWaiting = bridge.Reachable ? bridge.Jobs.Count : 0;

            // Each early exit leaves exactly one child in the box: the no-bridge banner, the
            // old-bridge banner or the empty note; both banners share one automation id.
            if (!bridge.Reachable)
            {
                bridgeBox.Children.Add(Ux.Banner(
                    t.NoBridge,
                    BannerTone.Warning,
                    Ux.Id("pos-print-queue-error")));
                return;
            }
            if (bridge.Unsupported)
            {
                bridgeBox.Children.Add(Ux.Banner(
                    t.OldBridge,
                    BannerTone.Warning,
                    Ux.Id("pos-print-queue-error")));
                return;
            }
            if (bridge.Jobs.Count == 0)
            {
                bridgeBox.Children.Add(Ux.Group(
                    "pos-print-queue-empty",
                    Ux.Muted(t.Empty)));
                return;
            }

            // One instant serves the whole loop, so waited minutes and the stuck check of every
            // row are measured against the same time.
            var now = DateTimeOffset.UtcNow;
            var list = Ux.Column(4);
            foreach (var job in bridge.Jobs)
            {
                // The caption joins with " · " the waited minutes, the attempts when there was at
                // least one, and the last error when it is not blank: 0 attempts and no error give
                // one part, 2 attempts and an error give three.
                var facts = new List<string>
                {
                    PrintQueueTexts.Fill(
                        t.Waiting,
                        "n",
                        BridgePrintJobs.WaitedMinutes(job, now)
                            .ToString(System.Globalization.CultureInfo.CurrentCulture))
                };
                if (job.Attempts > 0)
                {
                    facts.Add(PrintQueueTexts.Fill(
                        t.Attempts,
                        "n",
                        job.Attempts.ToString(System.Globalization.CultureInfo.CurrentCulture)));
                }
                if (!string.IsNullOrWhiteSpace(job.LastErr)) facts.Add(job.LastErr);

                // Only rows IsStuck reports for this instant get their op id in danger text and a
                // cancel button beside them; other rows are shown bare.
                var stuck = BridgePrintJobs.IsStuck(job, now, 3);
                var row = Ux.Column(0,
                    Ux.Text(job.DeviceId ?? job.Role ?? job.OpId, "Garvora.Text.Body", bold: true, wrap: true),
                    Ux.Caption(string.Join(" · ", facts)));
                if (stuck) row.Children.Add(Toned(Ux.Caption(job.OpId), "Pos.DangerText"));
                Control content = stuck
                    ? Ux.Split(row, Ux.Button(
                        t.CancelJob,
                        Ux.Id("pos-print-queue-cancel"),
                        () => CancelJob(job.OpId),
                        ButtonKind.Danger))
                    : row;
                list.Children.Add(Ux.Group(
                    "pos-print-queue-job",
                    content,
                    job.OpId));
            }
            bridgeBox.Children.Add(Ux.Group("pos-print-queue-list", list));
        }

        #region Failed receipts and collect

        /// <summary>
        /// Lists the receipts that failed to print, each with select, collect
        /// and dismiss.
        /// </summary>
        private void RenderFailures()
        {
            var failNote = this.failNote;
            var retryButton = this.retryButton;
            var items = q.Failures();

            // ToList takes the stale ids first because selected is changed in the loop that
            // follows; afterwards every selected id matches a listed failure.
            var stale = selected.Where(id => items.All(f => f.OpId != id)).ToList();
            foreach (var id in stale) selected.Remove(id);
            failNote.Children.Clear();

            // With no failures the retry button is disabled; any other render ends with it
            // enabled.
            if (items.Count == 0)
            {
                failNote.Children.Add(Ux.Group(
                    "pos-print-queue-empty",
                    Ux.Muted(t.FailedEmpty)));
                retryButton.IsEnabled = false;
                return;
            }

            failNote.Children.Add(Ux.Group(
                "pos-print-queue-summary",
                Ux.Caption(FillAll(t.Summary, ("n", items.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)))),
                AccessibilityRole.Text,
                "Pos.PrintQueue.Summary"));

            var list = Ux.Column(4);
            foreach (var item in items)
            {
                var facts = new List<string>
                {
                    PrintQueueTexts.Fill(
                        t.Waiting,
                        "n",
                        BridgePrintJobs.WaitedMinutes(item, DateTimeOffset.UtcNow).ToString(System.Globalization.CultureInfo.CurrentCulture))
                };
                // Attempts appear here only from 2 upward, while the bridge list shows them from
                // 1.
                if (item.Attempts > 1)
                {
                    facts.Add(PrintQueueTexts.Fill(
                        t.Attempts,
                        "n",
                        item.Attempts.ToString(System.Globalization.CultureInfo.CurrentCulture)));
                }
                if (!string.IsNullOrWhiteSpace(item.LastErr)) facts.Add(item.LastErr);

                // The local op id is what the checkbox, collect and dismiss callbacks capture.
                var opId = item.OpId;
                var check = Ux.CheckBox(
                    t.Select,
                    selected.Contains(opId) ? true : false,
                    Ux.Id("pos-print-queue-check-" + opId),
                    () =>
                    {
                        // Remove returns false when the id was absent, so one click toggles it;
                        // the rebuild then redraws every checkbox from the set.
                        if (!selected.Remove(opId)) selected.Add(opId);
                        RenderFailures();
                    });
                var row = Ux.Split(
                    Ux.Column(0,
                        Ux.Text(item.DeviceId ?? item.Role ?? opId, "Garvora.Text.Body", bold: true, wrap: true),
                        Ux.Caption(string.Join(" · ", facts))),
                    Ux.Column(6,
                        check,
                        Ux.Button(
                            t.Collect,
                            Ux.Id("pos-print-queue-collect"),
                            () => Collect(new global::af<string>(opId)),
                            ButtonKind.Accent,
                            true),
                        Ux.Button(
                            t.Dismiss,
                            Ux.Id("pos-print-queue-dismiss"),
                            () => { log.Dismiss(opId); RenderFailures(); },
                            ButtonKind.Danger)));

                list.Children.Add(Ux.Group(
                    "pos-print-queue-failed",
                    row,
                    opId,
                    AccessibilityRole.ListItem,
                    "Pos.PrintQueue.Failure"));
            }

            failNote.Children.Add(Ux.Group("pos-print-queue-failures", list));
            retryButton.IsEnabled = true;
        }

        /// <summary>
        /// Retries printing the given failed receipts and reports the outcome.
        /// </summary>
        private async Task RetryAsync(IReadOnlyList<string> ids)
        {
            // An empty id list returns at once with no banner and no render.
            if (retrying || ids.Count == 0) return;
            retrying = true;
            RenderFailures();
            var printer = view.Session.SlipPrinter;
            var texts = view.Session.PrecheckText();

            // Printed and Fiscal both count as sent and Queued as kept; a Failed outcome only
            // records its reason, so with two failures the banner shows the later one.
            int sent = 0, kept = 0;
            string failed = null;
            try
            {
                foreach (var id in ids)
                {
                    switch (await printer.RetryAsync(id, texts, view.Session.Life))
                    {
                        case PrecheckOutcome.Printed:
                        case PrecheckOutcome.Fiscal:
                            sent++;
                            break;
                        case PrecheckOutcome.Queued:
                            kept++;
                            break;
                        case PrecheckOutcome.Failed f:
                            failed = f.Reason;
                            break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // The operator left the screen.
                return;
            }
            finally
            {
                // This runs on cancellation too: the flag is cleared and the ids leave the
                // selection, yet the method returns with no re-render and no banner.
                retrying = false;
                selected.ExceptWith(ids);
            }
            RenderFailures();

            // Any failure wins the error banner even when other receipts printed. Otherwise sent 0
            // and kept 2 give RetryQueued, while sent 1 and kept 1 give Retried.
            if (failed != null)
            {
                ShowNote(failNote, PrintQueueTexts.Fill(t.RetryFailed, "reason", failed), BannerTone.Error, Ux.Id("pos-print-queue-failed-note"));
            }
            else
            {
                ShowNote(failNote, kept > 0 && sent == 0 ? t.RetryQueued : t.Retried, BannerTone.Success, Ux.Id("pos-print-queue-failed-note"));
            }

            await lpv();
            view.QueueRender();
        }
        #endregion
    }
}
