using Garvora.Auth;
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Sync;

/// <summary>Что синхронизации нужно знать о входе: владелец и режим станции (вход без облака).</summary>
public sealed class PosSessionView(SessionManager sessions, Func<bool> stationMode)
{
    public bool StationMode => stationMode();

    public Task<string?> OwnerIdAsync(CancellationToken ct = default) => sessions.CurrentOwnerIdAsync(ct);
}

/// <summary>
/// Фоновая синхронизация приложения: журнал команд на диске (<c>sync/{app}-journal.json</c> в данных)
/// и досылка его в облако через транспорты по префиксам маршрутов. Журнал есть сразу — записи
/// копятся и без сети; досылка (<see cref="Engine"/>) появляется в <see cref="StartAsync"/>.
/// </summary>
public sealed partial class SyncRuntime : IDisposable
{
    private readonly PosSessionView _view;
    private readonly (string Prefix, ICommandTransport Transport)[] _transports;
    private readonly TimeSpan _retry;
    private readonly ICoreLog? _log;

    public SyncRuntime(
        string app,
        AppDataLayout layout,
        IS3Storing storage,
        PosSessionView view,
        string version,
        (string Prefix, ICommandTransport Transport)[] transports,
        long deferralBudgetMs,
        ICoreLog? log = null)
    {
        _view = view;
        _transports = transports;
        _retry = TimeSpan.FromMilliseconds(deferralBudgetMs);
        _log = log;
        Storage = storage;
        Version = version;
        Journal = new CommandJournal(Path.Combine(layout.Root, "sync", app + "-journal.json"));
    }

    public IS3Storing Storage { get; }
    public string Version { get; }
    public CommandJournal? Journal { get; }
    public SyncEngine? Engine { get; private set; }

    public SyncStatus Status => Journal?.Status ?? new SyncStatus();

    public async Task StartAsync()
    {
        if (Engine is null && Journal is not null)
        {
            Journal.Account = await _view.OwnerIdAsync();
            Engine = new SyncEngine(Journal, _transports, _retry, _log);
            Engine.Start();
        }
    }

    /// <summary>Вход сменился: уходят записи нового владельца; без владельца (и не в режиме станции) очередь
    /// ждёт нового входа.</summary>
    public async Task OnIdentityChangedAsync()
    {
        var owner = await _view.OwnerIdAsync();
        if (Journal is not null)
        {
            Journal.Account = owner;
        }
        if (owner is null && !_view.StationMode)
        {
            Journal?.SetLink(Status.Offline, true);
            return;
        }
        Kick();
    }

    public void Kick() => Engine?.Kick();

    /// <summary>Постоянный идентификатор установки (файл <c>installation-id</c> в данных; создаётся при первом запуске).</summary>
    public static string LoadInstallationId(AppDataLayout layout)
    {
        var path = Path.Combine(layout.Root, "installation-id");
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } known)
        {
            return known;
        }
        Directory.CreateDirectory(layout.Root);
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, id);
        return id;
    }

    public void Dispose() => Engine?.Dispose();
}
