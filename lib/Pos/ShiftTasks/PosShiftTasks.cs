/*
 * Parses a location's task board from cloud JSON, chooses which tasks count for today in the
 * location's time zone, and drives the screen state for loading and toggling. PosShiftTasksClient
 * posts through MoneyPost and turns replies into records with BoardOf and TaskOf.
 * PosShiftTasksFlow keeps one ShiftTasksUi value and replaces it only through Set, which raises
 * Changed after each step. LoadAsync fills the board, ToggleAsync swaps in the single task the
 * cloud returns, and ClearMessage resets the error. At most one load and one toggle run at a time,
 * and toggling is refused while the board is stale.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using Garvora.Pos.Money;

namespace Garvora.Pos.ShiftTasks;

public sealed record ShiftTaskPerson(string Sub, string Name);

public sealed record ShiftTaskTag(string Id, string Name);

/// <summary>Задача смены: срок (дата), важность, «в работе», «заблокирована» (с причиной), отметка «сделано» (кто, когда).
/// DoneNeedsMore — сделанную вернули доделать.</summary>
public sealed record ShiftTaskItem(
    string Id, string Title, string? Note, string? DueDate, bool IsDone, bool IsHigh, bool IsDoing, string? BlockedNote,
    bool DoneNeedsMore, ShiftTaskPerson? DoneBy, string? DoneAt, IReadOnlyList<string> TagIds);

/// <summary>Доска задач точки: задачи и метки.</summary>
public sealed record ShiftTaskBoard(string LocationId, IReadOnlyList<ShiftTaskItem> Tasks, IReadOnlyList<ShiftTaskTag> Tags);

public enum ShiftTasksFailure { None, Offline, Unauthorized, Failed }

/// <summary>Экран задач смены. Stale — показана прежняя доска, свежая не загрузилась.</summary>
public sealed record ShiftTasksUi
{
    public ShiftTaskBoard? Board { get; init; }
    public bool Loading { get; init; }
    public bool Stale { get; init; }
    public ShiftTasksFailure Failure { get; init; }
    public string? ErrorCode { get; init; }
    /// <summary>
    /// Id of the task being toggled; while set, further toggles and ClearMessage do nothing.
    /// </summary>
    public string? BusyTaskId { get; init; }
}

/// <summary>Правила списка задач на сегодня в поясе точки.</summary>
public static partial class PosShiftTasks
{
    /// <summary>
    /// Only an exact "yyyy-MM-dd" string parses; null, empty, another layout or a value with a time
    /// part gives null, which the rules below treat as having no due date.
    /// </summary>
    public static DateOnly? DueOf(string? dueDate) =>
        DateOnly.TryParseExact(dueDate ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Done tasks and tasks without a parseable due date are never overdue; a due date equal to
    /// today is not overdue either.
    /// </summary>
    public static bool IsOverdue(ShiftTaskItem t, DateOnly today) => !t.IsDone && DueOf(t.DueDate) is { } due && due < today;

    /// <summary>На сегодня: без срока, со сроком сегодня, просроченные несделанные и сделанные сегодня; несделанные
    /// первыми (важные вперёд), затем по сроку.</summary>
    public static IReadOnlyList<ShiftTaskItem> Today(ShiftTaskBoard board, DateOnly today, TimeZoneInfo zone) =>
        board.Tasks.Where(t => t.IsDone
                ? DoneDay(t, zone) == today || DueOf(t.DueDate) == today
                : DueOf(t.DueDate) is not { } due || due <= today)
            .OrderBy(t => t.IsDone)
            .ThenByDescending(t => t.IsHigh)
            .ThenBy(t => DueOf(t.DueDate) ?? DateOnly.MaxValue)
            .ToList();

    /// <summary>
    /// Counts only undone tasks in the today list, so undone tasks due after today are not counted;
    /// a null board gives 0.
    /// </summary>
    public static int OpenCount(ShiftTaskBoard? board, DateOnly today, TimeZoneInfo zone) =>
        board is null ? 0 : Today(board, today, zone).Count(t => !t.IsDone);

    /// <summary>
    /// Result follows the board's tag order, not the task's TagIds order, and ids the board does
    /// not know are dropped.
    /// </summary>
    public static IReadOnlyList<ShiftTaskTag> TagsOf(ShiftTaskItem t, IReadOnlyList<ShiftTaskTag> tags) =>
        tags.Where(tag => t.TagIds.Contains(tag.Id)).ToList();

    /// <summary>
    /// Converts the done instant into the location's zone and formats it as 24-hour "HH:mm"; a null
    /// or unparseable DoneAt gives null.
    /// </summary>
    public static string? DoneTime(ShiftTaskItem t, TimeZoneInfo zone) =>
        DateTimeOffset.TryParse(t.DoneAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? TimeZoneInfo.ConvertTime(at, zone).ToString("HH:mm", CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// The calendar day is taken in the location's zone, so the same instant can be "today" at one
    /// location and "yesterday" at another; Today compares it with that local date.
    /// </summary>
    private static DateOnly? DoneDay(ShiftTaskItem t, TimeZoneInfo zone) =>
        DateTimeOffset.TryParse(t.DoneAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, zone).DateTime) : null;

    /// <summary>
    /// A reply that is not a JSON object gives a null board. Missing or non-array "tasks" and
    /// "tags" give empty lists, non-object entries are skipped, and a tag without id or name gets
    /// "".
    /// </summary>
    public static ShiftTaskBoard? BoardOf(JsonNode? n, string locationId) => n is not JsonObject o ? null : new ShiftTaskBoard(
        locationId,
        (o["tasks"] as JsonArray ?? []).OfType<JsonObject>().Select(TaskOf).ToList(),
        (o["tags"] as JsonArray ?? []).OfType<JsonObject>().Select(t => new ShiftTaskTag((string?)t["id"] ?? "", (string?)t["name"] ?? "")).ToList());

    /// <summary>
    /// One "status" value feeds three fields: "done" sets IsDone, "doing" sets IsDoing, and
    /// "blocked" makes BlockedNote non-null ("" without a note), so at most one holds. Only "high"
    /// priority counts, only a true "reopened" sets DoneNeedsMore, and null tag entries are
    /// dropped.
    /// </summary>
    public static ShiftTaskItem TaskOf(JsonObject t) => new(
        (string?)t["id"] ?? "", (string?)t["title"] ?? "", (string?)t["note"], (string?)t["dueDate"],
        (string?)t["status"] == "done", (string?)t["priority"] == "high", (string?)t["status"] == "doing",
        (string?)t["status"] == "blocked" ? (string?)t["blockedNote"] ?? "" : null,
        (bool?)t["reopened"] == true,
        t["doneBy"] is JsonObject by ? new ShiftTaskPerson((string?)by["sub"] ?? "", (string?)by["name"] ?? "") : null,
        (string?)t["doneAt"],
        (t["tags"] as JsonArray ?? []).Select(x => (string?)x).OfType<string>().ToList());
}

/// <summary>Задачи смены в облаке: доска точки (POST {ApiBase}/tasks/board) и отметка «сделано» / «вернуть»
/// (POST {ApiBase}/tasks/toggle).</summary>
public sealed class PosShiftTasksClient
{
    private readonly MoneyPost _post;

    public PosShiftTasksClient(MoneyPost post) => _post = post;

    /// <summary>
    /// The board is labelled with the requested locationId, not one read from the reply; exceptions
    /// from PostAsync reach the caller.
    /// </summary>
    public async Task<ShiftTaskBoard?> BoardAsync(string locationId, CancellationToken ct) =>
        PosShiftTasks.BoardOf(await _post.PostAsync("tasks/board", new JsonObject { ["locationId"] = locationId }, ct), locationId);

    /// <summary>
    /// "done" carries the state being asked for; a reply that is not a JSON object gives null, and
    /// the flow then keeps its board.
    /// </summary>
    public async Task<ShiftTaskItem?> ToggleAsync(string locationId, string taskId, bool done, CancellationToken ct) =>
        await _post.PostAsync("tasks/toggle", new JsonObject { ["locationId"] = locationId, ["taskId"] = taskId, ["done"] = done }, ct) is JsonObject t
            ? PosShiftTasks.TaskOf(t) : null;
}

/// <summary>Ход чеклиста «Задачи смены»: загрузка доски (не чаще раза в минуту для чипа), отметка задачи, прежняя
/// доска без связи. Изменения — <see cref="Changed"/>.</summary>
public sealed class PosShiftTasksFlow
{
    /// <summary>
    /// Due treats a board loaded more than one minute ago as needing a reload.
    /// </summary>
    private static readonly TimeSpan Fresh = TimeSpan.FromMinutes(1);
    private readonly PosShiftTasksClient _client;
    private readonly Func<bool> _online;
    /// <summary>
    /// Set at the start of every attempt, before any request, so offline and failed attempts also
    /// count for the one-minute throttle in Due.
    /// </summary>
    private DateTimeOffset _loadedAt;
    private string? _loadedFor;

    public PosShiftTasksFlow(PosShiftTasksClient client, Func<bool> online)
    {
        _client = client;
        _online = online;
    }

    public ShiftTasksUi Ui { get; private set; } = new();

    public event Action? Changed;

    /// <summary>
    /// Each intermediate state, such as Loading true and then the result, reaches Changed
    /// subscribers separately.
    /// </summary>
    private void Set(Func<ShiftTasksUi, ShiftTasksUi> change)
    {
        Ui = change(Ui);
        Changed?.Invoke();
    }

    /// <summary>Пора ли обновить доску точки.</summary>
    public bool Due(string locationId) =>
        !Ui.Loading && (_loadedFor != locationId || DateTimeOffset.UtcNow - _loadedAt > Fresh);

    public async Task LoadAsync(string locationId)
    {
        // A call made while a load is running returns at once without touching state.
        if (Ui.Loading) return;
        _loadedAt = DateTimeOffset.UtcNow;
        _loadedFor = locationId;
        // The previous board survives only for the same location, so switching location never
        // shows another point's tasks.
        var keep = Ui.Board?.LocationId == locationId ? Ui.Board : null;
        if (!_online())
        {
            // No request is made; Stale is true only when a same-location board remains, and
            // Loading is left unchanged.
            Set(u => u with { Board = keep, Stale = keep is not null, Failure = ShiftTasksFailure.Offline, ErrorCode = null });
            return;
        }
        Set(u => u with { Board = keep, Loading = true });
        try
        {
            // No cancellation token is passed, but a timeout surfacing as TaskCanceledException
            // still reaches the catch below.
            var board = await _client.BoardAsync(locationId, default);
            Set(u => u with { Board = board, Loading = false, Stale = false, Failure = ShiftTasksFailure.None, ErrorCode = null });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // 401 or 403 map to Unauthorized, any other HTTP status to Failed, and a failure with
            // no status, such as no connection or a timeout, to Offline.
            var failure = e switch
            {
                HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } => ShiftTasksFailure.Unauthorized,
                HttpRequestException { StatusCode: not null } => ShiftTasksFailure.Failed,
                _ => ShiftTasksFailure.Offline,
            };
            // Keeps whichever board the loading step left, so Stale marks a same-location board;
            // ErrorCode "forbidden" separates 403 from 401.
            Set(u => u with
            {
                Loading = false,
                Stale = u.Board is not null,
                Failure = failure,
                ErrorCode = e is HttpRequestException { StatusCode: HttpStatusCode.Forbidden } ? "forbidden" : null,
            });
        }
    }

    /// <summary>Сделано ↔ вернуть; доска обновляется ответом облака.</summary>
    public async Task ToggleAsync(ShiftTaskItem task)
    {
        // No board, another toggle running, a stale board or an empty task id make this a no-op.
        if (Ui.Board is not { } board || Ui.BusyTaskId is not null || Ui.Stale || task.Id.Length == 0) return;
        Set(u => u with { BusyTaskId = task.Id, Failure = ShiftTasksFailure.None, ErrorCode = null });
        try
        {
            // Asks for the opposite of the passed task's IsDone: an undone task sends done=true.
            var updated = await _client.ToggleAsync(board.LocationId, task.Id, !task.IsDone, default);
            // Reads the board current at completion and replaces the task with the same id; a null
            // reply or an id not on the board leaves it unchanged.
            Set(u => u with
            {
                BusyTaskId = null,
                Board = updated is null || u.Board is null ? u.Board
                    : u.Board with { Tasks = [.. u.Board.Tasks.Select(t => t.Id == updated.Id ? updated : t)] },
            });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // ErrorCode holds the numeric HTTP status, such as "409", for the "{code}" in the
            // rejected text; without a status it is null and Failure is Offline.
            Set(u => u with
            {
                BusyTaskId = null,
                Failure = e is HttpRequestException { StatusCode: not null } ? ShiftTasksFailure.Failed : ShiftTasksFailure.Offline,
                ErrorCode = e is HttpRequestException { StatusCode: { } code } ? ((int)code).ToString(CultureInfo.InvariantCulture) : null,
            });
        }
    }

    /// <summary>Снимает строку ошибки, оставляя доску.</summary>
    public void ClearMessage()
    {
        // Does nothing while no board is loaded or a toggle is running.
        if (Ui.Board is not null && Ui.BusyTaskId is null)
            Set(u => u with { Failure = ShiftTasksFailure.None, ErrorCode = null });
    }
}
