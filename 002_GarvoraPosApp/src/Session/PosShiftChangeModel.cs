/*
 * Drives the sheet where the person acting at the till asks to change one of their scheduled
 * shifts. OpenAsync loads that person's shifts from the staff API into State, Select copies a
 * chosen shift's times into the editable fields, the setters edit them, and SubmitAsync validates
 * and posts the request. Every step reads and replaces one StateCell, so the UI only has to render
 * State. While Busy is set during submission, selecting, dismissing and a second submit are
 * ignored. Messages are Russian when the till locale starts with "ru", English otherwise.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Запрос на изменение своей рабочей смены: смены по графику ({ApiBase}/staff/shifts), выбор, новое время и причина,
/// отправка ({ApiBase}/staff/shift-change); решает менеджер в облаке.
/// </summary>
public sealed class PosShiftChangeModel
{
    private readonly PosSession _session;

    public PosShiftChangeModel(PosSession session) => _session = session;

    public StateCell<ShiftChangeUiState> State { get; } = new(new ShiftChangeUiState());

    private bool Ru => _session.Locale.StartsWith("ru", StringComparison.OrdinalIgnoreCase);

    public async Task OpenAsync()
    {
        // Смены того, кто работает на кассе (вошёл по PIN), иначе — учётной записи.
        var me = _session.Acting;
        // Each opening starts from a fresh state, so fields left from an earlier request are
        // cleared before the schedule loads.
        State.Value = new ShiftChangeUiState { Open = true, Loading = true, Name = me?.Name ?? "" };
        if (me is null)
        {
            State.Update(s => s with { Loading = false, Empty = Ru ? "Войдите под своей учётной записью" : "Sign in as yourself first" });
            return;
        }
        try
        {
            var shifts = ShiftChange.Parse(await _session.StaffApi.GetAsync("staff/shifts?sub=" + Uri.EscapeDataString(me.Sub), _session.Life));
            // If the sheet was dismissed while the schedule was loading, the late result is
            // dropped instead of reopening it.
            State.Update(s => !s.Open ? s : s with
            {
                Loading = false,
                Shifts = shifts,
                Empty = shifts.Count == 0 ? (Ru ? "В графике нет ваших смен" : "You have no shifts in the schedule") : null,
            });
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !_session.Life.IsCancellationRequested)
        {
            // Network failures and timeouts are caught only while the session is alive; once Life
            // is cancelled the exception propagates to the caller.
            _session.Log.Warn("shift-change", "смены по графику", e);
            State.Update(s => s with { Loading = false, Empty = Ru ? "График не загрузился" : "The schedule did not load" });
        }
    }

    /// <summary>Выбор смены подставляет её время в поля.</summary>
    public void Select(string id)
    {
        // Does nothing while a request is being sent, or when the id is not among the loaded
        // shifts.
        if (State.Value.Busy || State.Value.Shifts?.FirstOrDefault(s => s.Id == id) is not { } shift) return;
        State.Update(s => s with { SelectedId = id, Start = ShiftChange.TimeOf(shift.Start), End = ShiftChange.TimeOf(shift.End), Error = null });
    }

    public void SetStart(string text) => State.Update(s => s with { Start = text, Error = null });

    public void SetEnd(string text) => State.Update(s => s with { End = text, Error = null });

    public void SetReason(string text) => State.Update(s => s with { Reason = text, Error = null });

    public void Dismiss()
    {
        if (!State.Value.Busy) State.Value = new ShiftChangeUiState();
    }

    public async Task SubmitAsync()
    {
        var st = State.Value;
        if (st.Selected is not { } shift || st.Busy) return;
        if (!ShiftChange.ValidTime(st.Start) || !ShiftChange.ValidTime(st.End) || st.Start.Trim() == st.End.Trim())
        {
            // Equal start and end times are rejected together with malformed ones, under the same
            // message.
            State.Update(s => s with { Error = Ru ? "Укажите время как ЧЧ:ММ" : "Enter the times as HH:MM" });
            return;
        }
        // Конец позже начала; раньше — только у смены, что по графику переходит через полночь.
        if (TimeOnly.Parse(st.End.Trim(), CultureInfo.InvariantCulture) < TimeOnly.Parse(st.Start.Trim(), CultureInfo.InvariantCulture)
            && string.CompareOrdinal(ShiftChange.TimeOf(shift.End), ShiftChange.TimeOf(shift.Start)) > 0)
        {
            // Example: for a scheduled 09:00–17:00 shift, a requested 18:00–02:00 has its end
            // earlier than its start, and the scheduled end compares greater, so this error is
            // shown. For a scheduled 22:00–06:00 shift, the same request passes.
            State.Update(s => s with { Error = Ru ? "Конец смены должен быть позже начала" : "The end must be after the start" });
            return;
        }
        if (string.IsNullOrWhiteSpace(st.Reason))
        {
            State.Update(s => s with { Error = Ru ? "Укажите причину" : "Give a reason" });
            return;
        }
        // Busy is set before the await, so a second tap cannot post the same request twice.
        State.Update(s => s with { Busy = true, Error = null });
        try
        {
            await _session.StaffApi.PostAsync("staff/shift-change", new JsonObject
            {
                ["shiftId"] = shift.Id,
                ["start"] = st.Start.Trim(),
                ["end"] = st.End.Trim(),
                ["reason"] = st.Reason.Trim(),
                ["sub"] = _session.Acting?.Sub,
            }, _session.Life);
            // On success, the state is reset to the same empty state that Dismiss uses.
            State.Value = new ShiftChangeUiState();
            _session.ShowFlash(Ru ? "Запрос отправлен менеджеру" : "Request sent to the manager");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !_session.Life.IsCancellationRequested)
        {
            _session.Log.Warn("shift-change", "запрос на изменение смены", e);
            // A 403 gets its own message saying the shift is not the sender's. Any other failure
            // gets the generic message. In both cases the form stays filled so it can be sent
            // again.
            var forbidden = e is HttpRequestException { StatusCode: HttpStatusCode.Forbidden };
            State.Update(s => s with
            {
                Busy = false,
                Error = forbidden ? (Ru ? "Это не ваша смена" : "This is not your shift") : (Ru ? "Запрос не отправлен" : "The request was not sent"),
            });
        }
    }
}
