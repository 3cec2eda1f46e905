using Garvora.Core.ScreenLock;
using Garvora.Core.Support;
using Garvora.Pos.App.Session;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Platform;

/// <summary>Уровень запертого рабочего места.</summary>
public enum PosWorkstationLevel
{
    /// <summary>Замок выключен: обычное окно.</summary>
    Open,
    /// <summary>Заперто: во весь экран, поверх всех, клавиши системы съедаются, окно не закрыть.</summary>
    Locked,
    /// <summary>Открыто для обслуживания по PIN администратора — на время.</summary>
    Maintenance,
}

/// <summary>Что поменяли на рабочем месте: действия, для которых замок спрашивает PIN администратора.</summary>
public enum PosWorkstationAction
{
    Enable,
    Disable,
    AutostartOn,
    AutostartOff,
    Maintenance,
    Exit,
}

/// <summary>Правила замка: что окно делает на каждом уровне, сколько длится обслуживание, строка для журнала.</summary>
public static class PosWorkstationLock
{
    public static readonly TimeSpan MaintenanceLimit = TimeSpan.FromMinutes(15);

    public static ScreenWindowPlan Plan(PosWorkstationLevel level) => level switch
    {
        PosWorkstationLevel.Locked => new ScreenWindowPlan(Fullscreen: true, Topmost: true, KeyHook: true, CloseGuard: true, Refocus: true),
        // На обслуживании окно остаётся во весь экран и не закрывается, но клавиши и фокус свободны.
        PosWorkstationLevel.Maintenance => new ScreenWindowPlan(Fullscreen: true, Topmost: false, KeyHook: false, CloseGuard: true, Refocus: false),
        _ => ScreenWindowPlan.Open,
    };

    public static string Describe(PosWorkstationLevel level, ScreenWindowPlan plan, ScreenHookState hook, ScreenOsLockMode os, bool autostart) =>
        $"рабочее место: {level.ToString().ToLowerInvariant()} fullscreen={plan.Fullscreen} topmost={plan.Topmost} " +
        $"keys={hook.ToString().ToLowerInvariant()} os={os.ToString().ToLowerInvariant()} autostart={autostart}";
}

/// <summary>Состояние рабочего места: включён ли замок (настройка), вошли ли в кассу, идёт ли обслуживание.</summary>
public sealed class PosWorkstationState
{
    /// <summary>Что задано снаружи: замок включён, касса с входом.</summary>
    public sealed record Inputs(bool Enabled, bool SignedIn);

    private readonly Func<DateTimeOffset> _now;
    private DateTimeOffset? _maintenanceSince;
    private bool _closing;

    public PosWorkstationState(bool enabled, Func<DateTimeOffset>? now = null)
    {
        Input = new Inputs(enabled, false);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public Inputs Input { get; private set; }

    public PosWorkstationLevel Level =>
        _closing || !Input.Enabled ? PosWorkstationLevel.Open
        : _maintenanceSince is not null ? PosWorkstationLevel.Maintenance
        : PosWorkstationLevel.Locked;

    /// <summary>Заперто (не обслуживание и не выключено).</summary>
    public bool Locked => Level == PosWorkstationLevel.Locked;

    public event Action<PosWorkstationLevel>? Changed;

    private void Set(Action change)
    {
        var was = Level;
        change();
        if (Level != was) Changed?.Invoke(Level);
    }

    public void SetEnabled(bool on) => Set(() =>
    {
        Input = Input with { Enabled = on };
        _maintenanceSince = null;
    });

    /// <summary>Выход из кассы заканчивает обслуживание: следующий вход — уже под замком.</summary>
    public void SetSignedIn(bool on) => Set(() =>
    {
        Input = Input with { SignedIn = on };
        if (!on) _maintenanceSince = null;
    });

    /// <summary>Открыть для обслуживания; false — не заперто, открывать нечего.</summary>
    public bool EnterMaintenance()
    {
        if (!Locked) return false;
        Set(() => _maintenanceSince = _now());
        return true;
    }

    public void Relock() => Set(() => _maintenanceSince = null);

    /// <summary>Обслуживание дольше <see cref="PosWorkstationLock.MaintenanceLimit"/> — заперто снова; true, если так.</summary>
    public bool Tick()
    {
        if (_maintenanceSince is not { } since || _now() - since < PosWorkstationLock.MaintenanceLimit) return false;
        Relock();
        return true;
    }

    /// <summary>Программа закрывается сама (перезапуск после обновления): замок отпускает окно.</summary>
    public void Close() => Set(() => _closing = true);
}

/// <summary>Пока рабочее место заперто, каждый выход из него — с PIN сотрудника, которому можно менять настройки кассы.</summary>
public static class PosWorkstationApproval
{
    public static async Task<bool> AskAsync(PosOperatorModel op, PosWorkstationAction action, bool locked, ICoreLog log)
    {
        // Незапертое место ничего не охраняет: включить замок или автозапуск можно без PIN.
        if (!locked) return true;
        var approval = await op.RequestApprovalAsync(ApprovalKind.Settings, action.ToString());
        log.Info("pos-lock", approval is null
            ? $"рабочее место: {action} — не подтверждено"
            : $"рабочее место: {action} — подтвердил {approval.BySub}");
        return approval is not null;
    }
}
