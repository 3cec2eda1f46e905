namespace Garvora.Pos;

/// <summary>Настройки кассы: мониторы кассы и покупателя, замок рабочего места.</summary>
public sealed partial class PosPrefs
{
    /// <summary>Включён ли экран покупателя по настройке сайта (null — ещё не известно); служит, пока на кассе не выбрано.</summary>
    public Func<bool?>? CustomerScreenSiteDefault { get; set; }

    /// <summary>Подсказку «экран покупателя на мониторе N» уже показывали.</summary>
    public bool CustomerScreenHintShown
    {
        get => Read<bool>(false, "customerScreenHintShown");
        set => Write(false, "customerScreenHintShown", value);
    }

    /// <summary>Монитор окна кассы, выбранный руками (null — сенсорный или тот, где окно).</summary>
    public string? PosMonitor
    {
        get => Read<string>(false, "posMonitor");
        set => Write(false, "posMonitor", value);
    }

    /// <summary>Рабочее место заперто: касса во весь экран, системные клавиши съедаются.</summary>
    public bool WorkstationLock
    {
        get => Read<bool>(false, "workstationLock");
        set => Write(false, "workstationLock", value);
    }
}
