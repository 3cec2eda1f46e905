/*
 * Reads memory, cgroup limits, memory pressure, CPU quota, the disk under the cache directory and
 * power supplies through a LinuxProcSource, and folds them into one ResourceSnapshot together with
 * facts about where the values came from. Sample is the entry point. It parses /proc/meminfo,
 * finds the cgroup version and path, reads that version's limit and quota files, and falls back to
 * the system-wide PSI file when the cgroup gives none. It then probes the cache disk and the power
 * supplies. A missing or unreadable file leaves its value null instead of failing the sample.
 * Pressure is a static classifier that Sample calls on the text it gathered.
 */
using System.Globalization;
using Garvora.Core.Resources;

namespace Garvora.Platform.Linux.Resources;

/// <summary>Как отрисовывается окно: ускорение, путь отрисовки, масштаб, число мониторов, пиксели окна.</summary>
public sealed record LinuxRenderFacts(RenderAcceleration Acceleration, string? Backend, double? Scale, int? MonitorCount, long? ViewportPixels)
{
    /// <summary>
    /// Starting render facts when nothing about the window is known yet.
    /// </summary>
    public static readonly LinuxRenderFacts Unknown = new(RenderAcceleration.Unknown, null, null, null, null);
}

/// <summary>Откуда взяты сведения снимка: версия cgroup (0 — нет), источник PSI, файловая система кэша.</summary>
public sealed record LinuxResourceFacts(int CgroupVersion, string? PsiSource, string? CacheFsType, LinuxRenderFacts Render);

/// <summary>Снимок и сведения о нём.</summary>
public sealed record LinuxResourceSample(ResourceSnapshot Snapshot, LinuxResourceFacts Facts);

/// <summary>
/// Снимает ресурсы устройства: память и её предел в cgroup (v1 или v2), давление памяти (PSI
/// cgroup или системное, иначе по доле свободной), ядра и квоту процессора, диск под кэшем и его
/// носитель, питание от батареи.
/// </summary>
public sealed class LinuxResourceProbe(LinuxProcSource source, string cacheDirectory, Func<string, DriveInfo?>? drive)
{
    /// <summary>
    /// Render facts and the foreground flag pass through unchanged into the snapshot and the facts.
    /// For example, cpu.max "200000 100000" yields a quota of 2.0, while "max 100000" fails
    /// long.TryParse and leaves the quota null.
    /// </summary>
    public LinuxResourceSample Sample(LinuxRenderFacts render, bool foreground)
    {
        // Values are in bytes; a key absent from /proc/meminfo gives null.
        var mem = MemInfo();
        var physical = mem.GetValueOrDefault("MemTotal");
        var available = mem.GetValueOrDefault("MemAvailable");
        var (version, cgroup) = Cgroup();
        long? limit = null;
        double? quota = null;
        string? pressureText = null;
        string? psiSource = null;
        // Cgroup v2 keeps every controller under one hierarchy; a root path is "" so the paths
        // read "/sys/fs/cgroup/memory.max".
        if (version == 2)
        {
            // An unlimited memory.max reads "max", which does not parse, so the limit stays null.
            limit = Number(source.Read($"/sys/fs/cgroup{cgroup}/memory.max"));
            if (source.Read($"/sys/fs/cgroup{cgroup}/cpu.max")?.Split(' ') is [var q, var p] && long.TryParse(q, out var qv) && long.TryParse(p, out var pv) && pv > 0)
            {
                quota = (double)qv / pv;
            }

            // Only v2 has per-cgroup PSI; v1 leaves pressureText null and takes the system-wide
            // file below.
            pressureText = source.Read($"/sys/fs/cgroup{cgroup}/memory.pressure");
            psiSource = pressureText is null ? null : "cgroup";
        }
        else if (version == 1)
        {
            // v1 tries the process's own memory cgroup first, then the root of the memory
            // hierarchy.
            limit = Number(source.Read($"/sys/fs/cgroup/memory{cgroup}/memory.limit_in_bytes"))
                    ?? Number(source.Read("/sys/fs/cgroup/memory/memory.limit_in_bytes"));
            var q = Number(source.Read("/sys/fs/cgroup/cpu/cpu.cfs_quota_us"));
            var p = Number(source.Read("/sys/fs/cgroup/cpu/cpu.cfs_period_us"));
            // An unlimited v1 quota is -1, which the positive check drops; 50000 over 100000 gives
            // 0.5 of a core.
            if (q is > 0 && p is > 0)
            {
                quota = (double)q.Value / p.Value;
            }
        }

        // System-wide PSI is the fallback for v1, for a cgroup without memory.pressure, and for no
        // cgroup at all.
        if (pressureText is null)
        {
            pressureText = source.Read("/proc/pressure/memory");
            psiSource = pressureText is null ? null : "proc";
        }

        // A cgroup without a limit reports a huge number: only a limit under the physical memory counts.
        long? effective = limit is { } l && (physical is null || l < physical) ? l : null;
        // The usable core count is capped by the quota: a quota of 0.5 on 8 cores gives 0.5, and a
        // quota of 16 on 8 cores gives 8.
        var cores = Environment.ProcessorCount;
        var (free, capacity, fsType, kind) = Disk();
        var snapshot = new ResourceSnapshot(
            physical, effective, available,
            Pressure(pressureText, available, effective ?? physical),
            cores, quota is { } qq ? Math.Min(cores, qq) : cores,
            kind, free, capacity, render.Acceleration, OnBattery(), foreground);
        return new LinuxResourceSample(snapshot, new LinuxResourceFacts(version, psiSource, fsType, render));
    }

    /// <summary>Критическое: PSI full avg10 ≥ 10 % или свободно меньше 5 %; умеренное: PSI some avg10 ≥ 10 %
    /// или свободно меньше 15 %.</summary>
    internal static MemoryPressure Pressure(string? psi, long? available, long? total)
    {
        // Takes the avg10 value of the "some" or "full" line. From "full avg10=12.50 avg60=3.00
        // ..." it reads 12.5; a missing line or field, or null text, gives 0.
        double Avg10(string kind)
        {
            var line = psi?.Split('\n').FirstOrDefault(l => l.StartsWith(kind + " ", StringComparison.Ordinal));
            var field = line?.Split(' ').FirstOrDefault(f => f.StartsWith("avg10=", StringComparison.Ordinal));
            return field is not null && double.TryParse(field[6..], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        // Share defaults to 1, meaning no pressure, when availability is unknown or the total is
        // not positive. For example, 400 MiB free of 8 GiB is about 0.049, which counts as
        // Critical.
        var share = available is { } a && total is > 0 ? (double)a / total.Value : 1;
        if (Avg10("full") >= 10 || share < 0.05)
        {
            return MemoryPressure.Critical;
        }

        // Full stalls are checked first, so a Critical result always wins over Moderate.
        return Avg10("some") >= 10 || share < 0.15 ? MemoryPressure.Moderate : MemoryPressure.Normal;
    }

    /// <summary>
    /// Keeps only lines shaped "Key: N kB". Lines without a kB unit, such as page counts, are
    /// skipped.
    /// </summary>
    private Dictionary<string, long?> MemInfo()
    {
        var result = new Dictionary<string, long?>();
        foreach (var line in (source.Read("/proc/meminfo") ?? "").Split('\n'))
        {
            var parts = line.Split(':', 2);
            if (parts.Length == 2 && parts[1].Trim().Split(' ') is [var n, "kB"] && long.TryParse(n, out var kb))
            {
                result[parts[0]] = kb * 1024;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the cgroup version (0 means none found) and the process's cgroup path, with "/"
    /// normalized to "" so it can be spliced into sysfs paths.
    /// </summary>
    private (int Version, string Path) Cgroup()
    {
        var lines = (source.Read("/proc/self/cgroup") ?? "").Split('\n');
        // The presence of cgroup.controllers at the hierarchy root marks the unified v2 layout;
        // the path then comes from the "0::" line.
        if (source.Exists("/sys/fs/cgroup/cgroup.controllers"))
        {
            var path = lines.FirstOrDefault(l => l.StartsWith("0::", StringComparison.Ordinal))?[3..] ?? "/";
            return (2, path == "/" ? "" : path);
        }

        // v1 lines look like "4:memory:/user.slice"; the first line whose controller list contains
        // memory gives (1, "/user.slice").
        var memory = lines.Select(l => l.Split(':', 3)).FirstOrDefault(p => p.Length == 3 && p[1].Split(',').Contains("memory"));
        return memory is null ? (0, "") : (1, memory[2] == "/" ? "" : memory[2]);
    }

    /// <summary>
    /// Null, "max" and other non-numbers all give null.
    /// </summary>
    private static long? Number(string? text) => long.TryParse(text, out var v) ? v : null;

    /// <summary>
    /// Returns free and total bytes, the filesystem type and the medium kind of the cache
    /// directory's filesystem.
    /// </summary>
    private (long? Free, long? Capacity, string? FsType, DiskKind Kind) Disk()
    {
        var dir = cacheDirectory;
        // The cache directory may not exist yet, so the walk climbs to the nearest existing
        // ancestor, for example from /home/u/.cache/app to /home/u/.cache.
        while (!Directory.Exists(dir) && Path.GetDirectoryName(dir) is { } parent)
        {
            dir = parent;
        }

        DriveInfo? info;
        try
        {
            info = drive is null ? new DriveInfo(dir) : drive(dir);
            // DriveFormat is touched inside the try so that a failing lookup becomes null here
            // instead of throwing at the switch below.
            _ = info?.DriveFormat;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            info = null;
        }

        if (info is null)
        {
            return (null, null, null, DiskKind.Unknown);
        }

        var fs = info.DriveFormat;
        // RAM-backed and network filesystems are recognised by type; anything else is resolved to
        // a block device.
        var kind = fs switch
        {
            "tmpfs" or "ramfs" => DiskKind.Memory,
            "nfs" or "nfs4" or "cifs" or "smb3" or "fuse.sshfs" or "9p" => DiskKind.Network,
            _ => Medium(Path.GetFullPath(dir)),
        };
        return (info.AvailableFreeSpace, info.TotalSize, fs, kind);
    }

    /// <summary>Носитель каталога: устройство самой длинной точки монтирования над ним (mountinfo);
    /// имя mmcblk — флэш, иначе признак rotational очереди блочного устройства.</summary>
    private DiskKind Medium(string dir)
    {
        // In mountinfo, field 2 is the major:minor device and field 4 is the mount point. The
        // longest mount point containing the directory wins, so /home/u/.cache under both "/" and
        // "/home" maps to the /home device.
        var device = (source.Read("/proc/self/mountinfo") ?? "").Split('\n')
            .Select(l => l.Split(' '))
            .Where(f => f.Length > 4 && (f[4] == "/" || dir == f[4] || dir.StartsWith(f[4] + "/", StringComparison.Ordinal)))
            .MaxBy(f => f[4].Length)?[2];
        if (device is null)
        {
            return DiskKind.Unknown;
        }

        // DEVNAME in the uevent file names the kernel device, such as mmcblk0p1.
        var name = (source.Read($"/sys/dev/block/{device}/uevent") ?? "").Split('\n')
            .FirstOrDefault(l => l.StartsWith("DEVNAME=", StringComparison.Ordinal))?[8..];
        if (name?.StartsWith("mmcblk", StringComparison.Ordinal) == true)
        {
            return DiskKind.Flash;
        }

        // A partition has no queue directory of its own, so the parent device's queue is tried
        // next.
        var rotational = source.Read($"/sys/dev/block/{device}/queue/rotational") ?? source.Read($"/sys/dev/block/{device}/../queue/rotational");
        return rotational switch
        {
            "1" => DiskKind.Hdd,
            "0" => DiskKind.Ssd,
            _ => DiskKind.Unknown,
        };
    }

    /// <summary>True — батарея разряжается; false — есть батарея или сеть и разряда нет; null — нет сведений.</summary>
    private bool? OnBattery()
    {
        // Any discharging battery returns true at once. Otherwise a battery, or an online mains or
        // USB supply, gives false, and no supply information at all gives null.
        bool? result = null;
        foreach (var supply in source.List("/sys/class/power_supply"))
        {
            var dir = "/sys/class/power_supply/" + supply;
            switch (source.Read(dir + "/type"))
            {
                case "Battery":
                    if (source.Read(dir + "/status") == "Discharging")
                    {
                        return true;
                    }

                    result = false;
                    break;
                // Offline mains or USB supplies leave the result unchanged.
                case "Mains" or "USB" when source.Read(dir + "/online") == "1":
                    result = false;
                    break;
            }
        }

        return result;
    }
}
