/*
 * Tracks whether the till has a network by calling a probe and publishing the result in the Online
 * cell; by default the probe is NetworkInterface.GetIsNetworkAvailable. The constructor takes one
 * reading. Start sends NetworkChange events and a 30-second timer into Check, and Dispose detaches
 * them.
 */
using System.Net.NetworkInformation;
using Garvora.Device;

namespace Garvora.Pos.Offline;

/// <summary>
/// Есть ли у кассы сеть: интерфейс не-loopback поднят. Следит за сменой адресов и доступности сети
/// (<see cref="NetworkChange"/>) и перепроверяет раз в полминуты; <see cref="Online"/> меняется только при смене.
/// </summary>
public sealed class PosNetworkMonitor : IDisposable
{
    private readonly Func<bool> _probe;
    private Timer? _timer;

    public PosNetworkMonitor()
        : this(NetworkInterface.GetIsNetworkAvailable)
    {
    }

    public PosNetworkMonitor(Func<bool> probe)
    {
        _probe = probe;
        // The cell already exists here because property initializers run before the constructor
        // body, so IsOnline is meaningful even before Start.
        Online.Value = Probe();
    }

    public StateCell<bool> Online { get; } = new(true);

    public bool IsOnline() => Online.Value;

    public void Start()
    {
        // A repeated Start returns here, so the handlers are not subscribed twice.
        if (_timer is not null)
        {
            return;
        }
        NetworkChange.NetworkAvailabilityChanged += OnAvailability;
        NetworkChange.NetworkAddressChanged += OnAddress;
        // A zero due time runs a check at once on a pool thread, then every 30 seconds.
        _timer = new Timer(_ => Check(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    private void OnAvailability(object? sender, NetworkAvailabilityEventArgs e) => Check();

    private void OnAddress(object? sender, EventArgs e) => Check();

    /// <summary>
    /// Only NetworkInformationException counts as offline; any other exception from the probe
    /// propagates.
    /// </summary>
    private bool Probe()
    {
        try
        {
            return _probe();
        }
        catch (NetworkInformationException)
        {
            return false;
        }
    }

    private void Check()
    {
        var now = Probe();
        // The cell is written only when the reading changes.
        if (now != Online.Value)
        {
            Online.Value = now;
        }
    }

    public void Dispose()
    {
        // Dispose before Start returns here, since nothing was attached.
        if (_timer is null)
        {
            return;
        }
        NetworkChange.NetworkAvailabilityChanged -= OnAvailability;
        NetworkChange.NetworkAddressChanged -= OnAddress;
        _timer.Dispose();
    }
}
