/*
 * Tests Linux resource probing and the budgets derived from it. A fake root under a temp directory
 * holds the proc and sys files, so LinuxResourceProbe reads the cgroup v2 memory limit, CPU quota,
 * pressure stall info and battery state from it. ResourceBudget then turns the snapshot into
 * decode limits. A theory checks how pressure is chosen from PSI text or from the share of free
 * memory. A ledger test covers reservation, commit, pinning and the eviction order of decoded
 * bytes.
 */
using Garvora.Core.Resources;
using Garvora.Platform.Linux.Resources;
using Xunit;

namespace Garvora.Tests.Core;

public sealed class ResourceRulesTests
{
    /// <summary>
    /// Byte unit for the budget asserts.
    /// </summary>
    private const long MiB = 1024 * 1024;

    [Fact]
    public void ProbeReadsCgroupLimitAndPressureAndBudgetShrinksUnderIt()
    {
        var root = Directory.CreateTempSubdirectory("garvora-proc-").FullName;
        try
        {
            // Writes a file under the fake root, creating parent directories first.
            void Put(string path, string text)
            {
                var full = Path.Combine(root, path);
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                File.WriteAllText(full, text);
            }

            // MemTotal (8192000 kB) is above the cgroup's 1 GiB, so the asserted effective limit
            // comes from memory.max.
            Put("proc/meminfo", "MemTotal:        8192000 kB\nMemFree:  100 kB\nMemAvailable:     1024000 kB\n");
            // The "0::" entry gives the process's cgroup v2 path, resolved below sys/fs/cgroup.
            Put("proc/self/cgroup", "0::/app.slice/pos\n");
            // cgroup.controllers at the hierarchy root marks cgroup v2, which matches
            // CgroupVersion 2 below.
            Put("sys/fs/cgroup/cgroup.controllers", "memory cpu\n");
            Put("sys/fs/cgroup/app.slice/pos/memory.max", "1073741824\n");
            // A quota of 100000 over a period of 100000 gives 100000 / 100000 = 1.0 effective
            // cores.
            Put("sys/fs/cgroup/app.slice/pos/cpu.max", "100000 100000\n");
            // The "some" avg10 of 12.50 gives Moderate here, while the "full" line is all zero.
            Put("sys/fs/cgroup/app.slice/pos/memory.pressure", "some avg10=12.50 avg60=1.00 avg300=0.00 total=1\nfull avg10=0.00 avg60=0.00 avg300=0.00 total=0\n");
            Put("sys/class/power_supply/BAT0/type", "Battery\n");
            Put("sys/class/power_supply/BAT0/status", "Discharging\n");

            var probe = new LinuxResourceProbe(new LinuxProcSource(root), root, null);
            var sample = probe.Sample(LinuxRenderFacts.Unknown, foreground: true);
            var s = sample.Snapshot;

            Assert.Equal(2, sample.Facts.CgroupVersion);
            Assert.Equal("cgroup", sample.Facts.PsiSource);
            Assert.Equal(1073741824, s.EffectiveLimitBytes);
            Assert.Equal(1.0, s.EffectiveCores);
            Assert.Equal(MemoryPressure.Moderate, s.Pressure);
            Assert.True(s.OnBattery);

            var budget = ResourceBudget.For(s, 1);
            Assert.Equal(32 * MiB, budget.DecodedTotalBytes); // 1 GiB / 16 = 64 MiB, halved under pressure, floored at 32
            Assert.Equal(1, budget.DecodeParallel);
            // Both are refused for this snapshot, which is on battery and under moderate pressure.
            Assert.False(budget.PrefetchAllowed);
            Assert.False(budget.EffectsAllowed);
            // Reasons names the cgroup among the limiting factors.
            Assert.Contains("cgroup", budget.Reasons);
        }
        finally
        {
            // Runs even when an assert fails, so the fake root never outlives the test.
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Each case has a total of 1000. With full avg10 at 11, pressure is Critical even with 900
    /// available. Without PSI, 40 available (4%) gives Critical and 100 (10%) gives Moderate. A
    /// some avg10 of 9.99 stays Normal even though avg60 is 50.
    /// </summary>
    [Theory]
    [InlineData("some avg10=0.00 avg60=0 avg300=0 total=0\nfull avg10=11.00 avg60=0 avg300=0 total=0", 900L, MemoryPressure.Critical)]
    [InlineData(null, 40L, MemoryPressure.Critical)]
    [InlineData(null, 100L, MemoryPressure.Moderate)]
    [InlineData("some avg10=9.99 avg60=50 avg300=0 total=0", 900L, MemoryPressure.Normal)]
    public void PressureFromPsiOrFreeShare(string? psi, long available, MemoryPressure expected)
        => Assert.Equal(expected, LinuxResourceProbe.Pressure(psi, available, 1000));

    [Fact]
    public void LedgerRefusesOverBudgetUnlessRequiredAndNeverEvictsPinned()
    {
        // Budget of 100 bytes.
        var ledger = new DecodedBudgetLedger(100);
        var a = ledger.TryReserve(60, allowOverflow: false)!;
        // 60 + 50 exceeds 100, so the reservation is refused.
        Assert.Null(ledger.TryReserve(50, allowOverflow: false));
        // allowOverflow admits it anyway, and the bytes in flight reach 110.
        var required = ledger.TryReserve(50, allowOverflow: true)!;
        Assert.Equal(110, ledger.InflightBytes);

        Assert.True(ledger.Commit(a, "a#1", 60, replace: false));
        // A reservation commits only once.
        Assert.False(ledger.Commit(a, "a#1", 60, replace: false));
        Assert.True(ledger.Commit(required, "b#2", 50, replace: false));
        Assert.Equal(new DecodedBudgetUsage(100, 110, 0, 0), ledger.Usage());

        // A reservation made within the budget is refused at commit when the real size does not fit.
        ledger.Remove("b#2");
        var small = ledger.TryReserve(10, allowOverflow: false)!;
        Assert.False(ledger.Commit(small, "c#3", 80, replace: false));
        // The refused commit also releases its reservation.
        Assert.Equal(0, ledger.InflightBytes);

        // A zero-byte reservation that is committed at its real size of 10.
        var d = ledger.TryReserve(0, allowOverflow: true)!;
        ledger.Commit(d, "d#4", 10, replace: false);
        ledger.Pin("a#1");
        // The pinned a#1 is left out of the candidates.
        Assert.Equal(["d#4"], ledger.EvictionCandidates(settledOnly: true));
        ledger.Unpin("a#1");
        ledger.Touch("a#1");
        // After Touch, a#1 comes after d#4 in the candidate order.
        Assert.Equal(["d#4", "a#1"], ledger.EvictionCandidates(settledOnly: true));
    }
}
