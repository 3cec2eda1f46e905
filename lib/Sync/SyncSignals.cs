namespace Garvora.Sync;

/// <summary>
/// Сигналы о записях кассы в бакеты облака: кто записал объект, сообщает (бакет, ключ) — подписчики перечитывают
/// своё, а досылка журнала получает толчок (запись могла вернуть облако).
/// </summary>
public sealed class SyncSignals(Action kick)
{
    public event Action<string, string>? Written;

    public void Raise(string bucket, string key)
    {
        Written?.Invoke(bucket, key);
        kick();
    }
}

public sealed partial class SyncRuntime
{
    private SyncSignals? _signals;

    /// <summary>Сигналы о записях в бакеты (толкают досылку журнала).</summary>
    public SyncSignals Signals => _signals ??= new SyncSignals(Kick);
}
