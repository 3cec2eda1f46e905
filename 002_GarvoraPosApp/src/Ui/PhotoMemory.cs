using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// Decoded catalog photos under a byte budget. Each URL has one slot sharing one decode request;
/// each settled decode becomes an entry charged to the ledger. An entry's bitmap is disposed only
/// once it is no longer owned by its slot, is off screen and has no show pending.
/// </summary>
internal sealed class PhotoMemory {
    public long MaxPixels => Interlocked.Read(ref maxPixels);
    private bool critical;
    public bool Critical => critical;

    private readonly Func<Bitmap, long> sizeOf;
    private readonly Dictionary<string, Slot> slots = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    private long seq;
    private long maxPixels;
    private bool trimPosted;

    private sealed class Slot(string url)
    {
        public string Url { get; } = url;
        public PhotoRequest<Bitmap> Request { get; } = new();
        /// <summary>Latest decode owner only.</summary>
        public Entry? Entry { get; set; }
        public Task<Bitmap>? SettledTask { get; set; }
        /// <summary>Shows waiting for their decode; while any is pending the entry is not evicted.</summary>
        public int PendingShows { get; set; }
    }

    private sealed class Entry(string key, Slot slot, Bitmap bitmap, long bytes)
    {
        public string Key { get; } = key;
        public Slot Slot { get; } = slot;
        public Bitmap Bitmap { get; } = bitmap;
        public long Bytes { get; } = bytes;
        /// <summary>False once superseded: the bytes stay on screen, without a memory claim.</summary>
        public bool Owned { get; set; }
        public int Shown { get; set; }
        public bool Disposed { get; set; }
        /// <summary>Weak: a bitmap must never pin its control.</summary>
        public List<WeakReference<Image>> Views { get; } = [];
    }

    private sealed class PhotoView(Entry entry, Border border, Control placeholder, bool contain)
    {
        public Entry Entry { get; } = entry;
        public Border Border { get; } = border;
        public Control Placeholder { get; } = placeholder;
        public bool Contain { get; } = contain;
        public bool Pinned { get; set; }
        public bool Released { get; set; }
    }

    public int Slots => slots.Count;
    public int Alive => entries.Count;
    public long DisposedCount { get; private set; }
    public long ReleasedViews { get; private set; }
    public long Rejected { get; private set; }
    public int LiveImages { get; private set; }

    /// <summary>Bytes held by owned entries that are not on screen.</summary>
    public long UnpinnedOwnedBytes =>
        this.entries.Values.Where(e => e.Owned && e.Shown == 0).Sum(e => e.Bytes);

    public PhotoMemory(Func<string, Task<string>> path, Func<string, long, Bitmap> decode,
        Func<string, long, long> estimate,
        long budgetBytes = UnlimitedBytes, int? parallel = null,
        long maxPixels = long.MaxValue, int maxEntries = DefaultMaxEntries, Func<Bitmap, long>? sizeOf = null)
    {
        this.maxPixels = maxPixels;
        this.sizeOf = sizeOf ?? BytesOf;
        // At least one slot is always kept, even when maxEntries is zero or negative.
        MaxEntries = Math.Max(1, maxEntries);
        Ledger = new Garvora.Core.Resources.DecodedBudgetLedger(budgetBytes);
        // Both lambdas read maxPixels on each call, so a later Apply also changes the limit for
        // decodes that have not run yet.
        Queue = new PhotoDecodeQueue<Bitmap>(path, p => decode(p, Interlocked.Read(ref this.maxPixels)), parallel,
            p => estimate(p, Interlocked.Read(ref this.maxPixels)), Ledger);
    }

    public PhotoDecodeQueue<Bitmap> Queue { get; }
    /// <summary>Resident and in-flight decode charge per image.</summary>
    public Garvora.Core.Resources.DecodedBudgetLedger Ledger { get; }
    public int MaxEntries { get; }
    public const int DefaultMaxEntries = 400;
    /// <summary>
    /// A quarter of long.MaxValue, so adding a few byte totals of this size together still fits in
    /// a long.
    /// </summary>
    public const long UnlimitedBytes = long.MaxValue / 4;
    /// <summary>
    /// Four bytes per pixel: an 800 by 600 bitmap counts as 1,920,000 bytes.
    /// </summary>
    public static long BytesOf(Bitmap bmp) => (long)bmp.PixelSize.Width * bmp.PixelSize.Height * 4;

    public void Apply(Garvora.Core.Resources.ResourceBudget budget)
    {
        Ledger.SetBudget(budget.DecodedTotalBytes);
        Queue.SetParallel(budget.DecodeParallel);
        // Requests below 65536 pixels are raised to that floor (256 by 256), so pressure cannot
        // shrink decodes below that size.
        Interlocked.Exchange(ref maxPixels, Math.Max(65536L, budget.MaxDecodedPixelsPerRequest));
        critical = budget.PressureMode == Garvora.Core.Resources.MemoryPressure.Critical;
        Queue.RequiredOnly = critical;
        Trim();
    }

    public void Forget(string url)
    {
        if (slots.TryGetValue(url, out var slot)) Drop(slot);
    }

    /// <summary>Shows the photo for <paramref name="url"/> in the border, replacing whatever it
    /// shows.</summary>
    public void Show(Border border, string url, bool contain)
    {
        var slot = Load(url);
        if (slot is null) return;
        // Whatever the border holds now becomes the placeholder that is put back when this photo's
        // memory is released.
        var placeholder = border.Child!;
        var request = slot.Request;
        if (!request.NeedsStart && request.Task is { IsCompletedSuccessfully: true } earlier)
        {
            Settle(slot, earlier);
            if (slot.Entry is { Disposed: false } ready)
            {
                border.Child = View(ready, border, placeholder, contain);
                ScheduleTrim();
                return;
            }
            // No usable entry. A request that cannot be restarted fails the slot; otherwise
            // control falls through and the request starts again.
            if (!request.NeedsStart)
            {
                Fail(slot, earlier);
                return;
            }
        }
        var (watchAlive, unwatch) = request.Watch(border);
        var task = request.NeedsStart ? request.Start(Queue, slot.Url) : request.Task!;
        // Held to the delivery point below, and released only there.
        slot.PendingShows++;
        _ = PublishWhenLoadedAsync(border, placeholder, slot, task, watchAlive, unwatch, contain);
    }

    /// <summary>Decode settles off the dispatcher; publication happens here, on the dispatcher,
    /// only for the task that is still the image's own and only while the border still wants it.</summary>
    private async Task PublishWhenLoadedAsync(Border border, Control placeholder, Slot slot,
        Task<Bitmap> task, Func<bool> alive, Action unwatch, bool contain)
    {
        // Failures are not rethrown here; the task's state is checked on the dispatcher instead.
        try { await task.ConfigureAwait(false); } catch { }
        Dispatcher.UIThread.Post(() =>
        {
            // Only the slot's current request may settle, so a replaced request never creates an
            // entry.
            if (ReferenceEquals(task, slot.Request.Task) && task.IsCompletedSuccessfully)
                Settle(slot, task);
            // The entry must come from this exact task, not from a later decode of the same slot.
            var ready = ReferenceEquals(slot.SettledTask, task) ? slot.Entry : null;
            if (ready is { Disposed: false } && alive())
                border.Child = View(ready, border, placeholder, contain);
            unwatch();
            // The pending show is released before MaybeDispose runs, because MaybeDispose refuses
            // while any show is pending.
            slot.PendingShows--;
            if (ready is null && ReferenceEquals(task, slot.Request.Task) && !slot.Request.NeedsStart)
                Fail(slot, task);
            if (slot.Entry is { } entry) MaybeDispose(entry);
            ScheduleTrim();
        });
    }

    /// <summary>At most one sweep queued per burst of settlements.</summary>
    private void ScheduleTrim()
    {
        if (trimPosted) return;
        trimPosted = true;
        Dispatcher.UIThread.Post(() =>
        {
            trimPosted = false;
            Trim();
        }, DispatcherPriority.Background);
    }

    /// <summary>A slot whose request failed or produced nothing must not stay behind and hide the
    /// next show of that URL.</summary>
    private void Fail(Slot slot, Task<Bitmap> task)
    {
        // The slot is removed only while it is still the one registered for its URL, so a newer
        // slot for that URL survives.
        if (slot.Entry is null && task.IsCompleted && (!task.IsCompletedSuccessfully || task.Result is null)
            && slots.TryGetValue(slot.Url, out var current) && ReferenceEquals(current, slot))
        slots.Remove(slot.Url);
    }

    /// <summary>Settles a completed request exactly once: its bitmap is committed to the ledger as a
    /// new entry, or disposed and the request marked skipped when the reservation is refused.</summary>
    private void Settle(Slot slot, Task<Bitmap> task)
    {
        // A task that was already settled is ignored, so one decode is never charged twice.
        if (ReferenceEquals(slot.SettledTask, task)) return;
        slot.SettledTask = task;
        var result = slot.Request.Decoded is { IsCompletedSuccessfully: true } d ? d.Result : null;
        if (result is null) return;
        var bitmap = result.Value;
        var measured = this.sizeOf(bitmap);
        var slotKey = slot.Url;
        // The sequence number makes keys unique per decode: a second decode of "u" gets "u#8"
        // after "u#7", so it never collides in the ledger.
        var seq = ++this.seq;
        var key = slotKey + "#" + seq;
        if (result.Reservation is { } reservation && !this.Ledger.Commit(reservation, key, measured,
                replace: false))
        {
            bitmap.Dispose();
            this.DisposedCount++;
            this.Rejected++;
            slot.Request.MarkSkipped();
            return;
        }
        if (result.Reservation is null)
            this.Ledger.Commit(this.Ledger.TryReserve(0, allowOverflow: true)!, key, measured, replace: false);
        var entry = new Entry(key, slot, bitmap, measured)
        {
            Owned = slots.TryGetValue(slot.Url, out var current) && ReferenceEquals(current, slot)
        };
        entries[key] = entry;
        slot.Entry = entry;
    }

    private Control View(Entry entry, Border border, Control placeholder, bool contain)
    {
        Ledger.Touch(entry.Key);
        var image = new Image { Source = entry.Bitmap, Stretch = contain ? Stretch.Uniform : Stretch.UniformToFill };
        var view = new PhotoView(entry, border, placeholder, contain);
        image.Tag = view;
        // A weak reference says an image may disappear; it does not bound a list re-showing the
        // same URL forever, so dead references are compacted here.
        if (entry.Views.Count >= 16) entry.Views.RemoveAll(w => !w.TryGetTarget(out _));
        entry.Views.Add(new WeakReference<Image>(image));
        image.AttachedToVisualTree += (_, _) =>
        {
            LiveImages++;
            // Reattaching a pinned view does not count twice, and a released view is never pinned
            // again.
            if (view.Pinned || view.Released) return;
            view.Pinned = true;
            entry.Shown++;
            Ledger.Pin(entry.Key);
        };
        image.DetachedFromVisualTree += (_, _) =>
        {
            LiveImages--;
            if (!view.Pinned) return;
            view.Pinned = false;
            entry.Shown--;
            Ledger.Unpin(entry.Key);
            MaybeDispose(entry);
            if (entry?.Owned is true && entry.Shown == 0) ScheduleTrim();
        };
        return image;
    }

    private Slot? Load(string url)
    {
        // Blank or relative URLs yield no slot, and Show leaves the border unchanged.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out _)) return null;
        if (slots.TryGetValue(url, out var slot))
        {
            // A disposed entry cannot be shown again, so the next show of that URL starts over.
            if (slot.Entry is { Disposed: true }) Drop(slot);
            else return slot;
        }
        var fresh = new Slot(url);
        slots[url] = fresh;
        // The URL just added is exempt from the count trim.
        if (slots.Count > MaxEntries) TrimCount(url);
        return fresh;
    }

    // ---- Eviction ----

    /// <summary>Drops owned, unshown entries in the ledger's eviction order until resident plus
    /// in-flight bytes fit the budget (all of them under critical pressure), then enforces the
    /// entry count.</summary>
    private void Trim()
    {
        var usage = Ledger.Usage();
        // Under critical pressure the excess never runs out, so every eligible candidate is
        // dropped.
        var excess = critical ? long.MaxValue : usage.ResidentBytes + usage.InflightBytes
            - usage.BudgetBytes;
        // When all resident bytes are pinned on screen, nothing here can be freed.
        if (excess > 0 && usage.ResidentBytes > usage.PinnedBytes)
            foreach (var key in Ledger.EvictionCandidates(settledOnly: true))
            {
                if (excess <= 0) break;
                // Entries that are superseded, or still awaited by a show, are skipped.
                if (!entries.TryGetValue(key, out var entry) || !entry.Owned || entry.Slot.PendingShows > 0)
                    continue;
                excess -= entry.Bytes;
                Drop(entry.Slot);
            }
        if (slots.Count > MaxEntries) TrimCount(null);
    }

    private void TrimCount(string? keep)
    {
        // A copy of the slots is needed because Drop removes from the dictionary during the loop.
        foreach (var slot in slots.Values.ToList())
        {
            if (slots.Count <= MaxEntries) return;
            if (slot.Url == keep || slot.PendingShows > 0) continue;
            // Slots on screen are never dropped, so the count may stay above MaxEntries.
            if (slot.Entry is { Shown: > 0 }) continue;
            Drop(slot);
        }
    }

    /// <summary>Releases an entry: it leaves the caches now, its memory leaves when it is also
    /// off screen.</summary>
    private void Drop(Slot slot)
    {
        if (slots.TryGetValue(slot.Url, out var current) && ReferenceEquals(current, slot))
            slots.Remove(slot.Url);
        if (slot.Entry is not { } entry) return;
        // Disposal waits until the entry is also off screen and has no pending show.
        entry.Owned = false;
        MaybeDispose(entry);
    }

    private void MaybeDispose(Entry e)
    {
        if (e.Disposed || e.Owned || e.Shown > 0 || e.Slot.PendingShows > 0) return;
        e.Disposed = true;
        entries.Remove(e.Key);
        Ledger.Remove(e.Key);
        foreach (var weak in e.Views)
            if (weak.TryGetTarget(out var image) && image.Tag is PhotoView view && !view.Released)
            {
                view.Released = true;
                // The source is cleared before the bitmap is disposed below, so no image keeps a
                // disposed bitmap.
                image.Source = null;
                ReleasedViews++;
                var border = view.Border;
                // The placeholder goes back only where this image is still the border's child.
                if (ReferenceEquals(border.Child, image))
                {
                    border.Child = view.Placeholder;
                    void Replay(object? s, VisualTreeAttachmentEventArgs a)
                    {
                        // A one-shot handler: it unsubscribes before showing again.
                        border.AttachedToVisualTree -= Replay;
                        // A border that comes back still holding the placeholder shows the photo again.
                        if (ReferenceEquals(border.Child, view.Placeholder)) Show(border, e.Slot.Url, view.Contain);
                    }
                    border.AttachedToVisualTree += Replay;
                }
            }
        e.Views.Clear();
        e.Bitmap.Dispose();
        DisposedCount++;
    }
}
