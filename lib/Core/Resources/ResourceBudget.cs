namespace Garvora.Core.Resources;

/// <summary>Давление на память: по PSI и доле свободной памяти.</summary>
public enum MemoryPressure
{
    Normal,
    Moderate,
    Critical,
}

/// <summary>Носитель каталога кэша.</summary>
public enum DiskKind
{
    Unknown,
    Ssd,
    Hdd,
    /// <summary>eMMC, SD-карта.</summary>
    Flash,
    Network,
    /// <summary>В памяти (tmpfs): место на нём — это память.</summary>
    Memory,
}

/// <summary>Чем рисуется окно.</summary>
public enum RenderAcceleration
{
    Unknown,
    Gl,
    Framebuffer,
}

/// <summary>Снимок ресурсов устройства; null — неизвестно.</summary>
public sealed record ResourceSnapshot(
    long? PhysicalBytes,
    long? EffectiveLimitBytes,
    long? AvailableBytes,
    MemoryPressure Pressure,
    int? LogicalCores,
    double? EffectiveCores,
    DiskKind DiskKind,
    long? DiskFreeBytes,
    long? DiskCapacityBytes,
    RenderAcceleration Render,
    bool? OnBattery,
    bool Foreground);

/// <summary>Что приложению можно по ресурсам: байты раскодированных картинок, параллельность,
/// место под фото на диске, эффекты, предзагрузка. <see cref="Reasons"/> — почему меньше обычного.</summary>
public sealed record ResourceBudget(
    int Revision,
    IReadOnlyList<string> Reasons,
    long DecodedTotalBytes,
    int DecodeParallel,
    long MaxDecodedPixelsPerRequest,
    long DiskPhotoTargetBytes,
    int DiskIoParallel,
    bool EffectsAllowed,
    bool PrefetchAllowed,
    MemoryPressure PressureMode)
{
    /// <summary>Тот же бюджет без учёта номера ревизии.</summary>
    public bool SameAs(ResourceBudget other)
        => this with { Revision = 0, Reasons = NoReasons } == other with { Revision = 0, Reasons = NoReasons }
           && Reasons.SequenceEqual(other.Reasons);

    private static readonly string[] NoReasons = [];

    private const long MiB = 1024 * 1024;

    /// <summary>
    /// Правила бюджета из снимка. Память под картинки — 1/16 действующего предела памяти (32–512 МиБ),
    /// вдвое меньше при умеренном давлении, вчетверо при критическом; раскодирование — по половине
    /// ядер (1–4), одно при критическом давлении; фото на диске — 1/10 свободного места (64 МиБ – 1 ГиБ),
    /// 64 МиБ на сетевом диске и в памяти; эффекты — только с GPU без критического давления и не от
    /// батареи; предзагрузка — без давления, не от батареи, на переднем плане, не по сети.
    /// </summary>
    public static ResourceBudget For(ResourceSnapshot s, int revision)
    {
        var reasons = new List<string>();
        var memory = s.EffectiveLimitBytes ?? s.PhysicalBytes ?? 2048 * MiB;
        if (s.EffectiveLimitBytes is { } limit && s.PhysicalBytes is { } physical && limit < physical)
        {
            reasons.Add("cgroup");
        }

        var decoded = Math.Clamp(memory / 16, 32 * MiB, 512 * MiB);
        var parallel = Math.Clamp((int)Math.Round((s.EffectiveCores ?? s.LogicalCores ?? 2) / 2.0), 1, 4);
        var pixels = memory < 2048 * MiB || s.Render == RenderAcceleration.Framebuffer ? 2_000_000L : 4_000_000L;
        if (memory < 2048 * MiB)
        {
            reasons.Add("lowmem");
        }

        switch (s.Pressure)
        {
            case MemoryPressure.Moderate:
                decoded /= 2;
                reasons.Add("pressure");
                break;
            case MemoryPressure.Critical:
                decoded /= 4;
                parallel = 1;
                reasons.Add("critical");
                break;
        }

        var disk = s.DiskKind is DiskKind.Network or DiskKind.Memory
            ? 64 * MiB
            : Math.Clamp((s.DiskFreeBytes ?? 0) / 10, 64 * MiB, 1024 * MiB);
        var io = s.DiskKind switch
        {
            DiskKind.Hdd => 1,
            DiskKind.Ssd => 4,
            _ => 2,
        };
        if (s.DiskKind is DiskKind.Hdd or DiskKind.Network or DiskKind.Memory)
        {
            reasons.Add(s.DiskKind.ToString().ToLowerInvariant());
        }

        if (s.OnBattery == true)
        {
            reasons.Add("battery");
        }

        if (s.Render == RenderAcceleration.Framebuffer)
        {
            reasons.Add("framebuffer");
        }

        if (!s.Foreground)
        {
            reasons.Add("background");
        }

        var effects = s.Render == RenderAcceleration.Gl && s.Pressure != MemoryPressure.Critical && s.OnBattery != true;
        var prefetch = s.Pressure == MemoryPressure.Normal && s.OnBattery != true && s.Foreground && s.DiskKind != DiskKind.Network;
        return new ResourceBudget(revision, reasons, decoded, parallel, pixels, disk, io, effects, prefetch, s.Pressure);
    }
}

/// <summary>Бюджет сменился.</summary>
public sealed class ResourceProfileChangedEventArgs(ResourceBudget previous, ResourceBudget current) : EventArgs
{
    public ResourceBudget Previous { get; } = previous;

    public ResourceBudget Current { get; } = current;
}

/// <summary>Текущий бюджет ресурсов и его смены.</summary>
public interface IResourceProfile
{
    ResourceBudget Current { get; }

    event EventHandler<ResourceProfileChangedEventArgs>? Changed;
}
