using System.Text;
using Garvora.Auth.Storage;
using Garvora.Device;
using Garvora.Sync;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Лист периодов меню: читает файл периодов точки, показывает ручную смену и куда переключить; переключение и
/// возврат к расписанию — с PIN сотрудника, который вправе одобрять (<paramref name="approve"/>; false — отказ).
/// После записи зовётся <paramref name="switched"/> (экран перечитывает меню).
/// </summary>
public sealed class PosMenuPeriodModel(IS3Storing storage, Func<string> bucket, Func<CancellationToken, Task<string?>> ownerId,
    Func<(string Id, string? Timezone)?> location, Func<string, Task<bool>> approve, Action? switched = null,
    TimeProvider? clock = null)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private MenuPeriodFile _file = new([], null);
    private string? _path;

    public StateCell<MenuPeriodUiState> State { get; } = new(MenuPeriodUiState.Closed);

    /// <summary>Часовой пояс точки (подписи времени).</summary>
    public string? Timezone => location()?.Timezone;

    /// <summary>Открывает лист и читает файл периодов.</summary>
    public async Task OpenAsync(CancellationToken ct = default)
    {
        if (location() is not { } loc) return;
        State.Value = new MenuPeriodUiState(true, true, null, null);
        try
        {
            var owner = await ownerId(ct) ?? throw new InvalidOperationException("нет входа");
            _path = PosMenuPeriod.PathOf(owner, loc.Id);
            string? json;
            try { json = await storage.DownloadTextAsync(bucket(), _path, ct); }
            catch (HttpRequestException e) when (StorageErrors.IsNotFound(e)) { json = null; }
            _file = PosMenuPeriod.Parse(json);
            Show(null);
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            State.Value = new MenuPeriodUiState(true, false, new MenuPeriodForm(null, []), e.Message);
        }
    }

    /// <summary>Включает <paramref name="choice"/> до следующей смены по расписанию.</summary>
    public Task PickAsync(MenuPeriodChoice choice) =>
        WriteAsync(choice.Label, f => PosMenuPeriod.Pick(f, choice, _clock.GetUtcNow(), Timezone));

    /// <summary>Снимает ручную смену: дальше — по расписанию.</summary>
    public Task RevertAsync() =>
        WriteAsync(State.Value.Form?.Active?.Label ?? "", PosMenuPeriod.Revert);

    /// <summary>Закрывает лист (не во время записи).</summary>
    public void Dismiss()
    {
        if (State.Value.Busy || !State.Value.Open) return;
        State.Value = MenuPeriodUiState.Closed;
    }

    private void Show(string? error) =>
        State.Value = new MenuPeriodUiState(true, false, PosMenuPeriod.Form(_file, _clock.GetUtcNow(), Timezone), error);

    private async Task WriteAsync(string detail, Func<MenuPeriodFile, MenuPeriodFile> change)
    {
        var st = State.Value;
        if (st.Busy || !st.Open || _path is null) return;
        State.Value = st with { Busy = true, Error = null };
        if (!await approve(detail))
        {
            State.Value = st with { Busy = false };
            return;
        }
        try
        {
            var next = change(_file);
            await storage.PutBytesAsync(bucket(), _path, Encoding.UTF8.GetBytes(PosMenuPeriod.Write(next)));
            _file = next;
            Show(null);
            switched?.Invoke();
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            Show(e.Message);
        }
    }
}
