namespace Garvora.Scan;

/// <summary>A feed of scans: a reader, a camera, a keyboard wedge.</summary>
public interface IScanSource
{
    /// <summary>True between <see cref="Start(Action{ScanEvent})"/> and <see cref="Stop"/>.</summary>
    bool IsRunning { get; }

    /// <summary>Starts reading; every scan goes to <paramref name="sink"/>.</summary>
    void Start(Action<ScanEvent> sink);

    /// <summary>Starts reading with nobody taking the scans but the source's own listeners.</summary>
    void Start();

    /// <summary>Stops reading and drops any half-read scan.</summary>
    void Stop();
}
