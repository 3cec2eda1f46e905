using Garvora.Scan.Feedback;

namespace Garvora.Pos.Scan;

/// <summary>
/// Звуки скана: короткий сигнал (<see cref="ToneWav"/>) для каждого <see cref="ScanTone"/> отдаётся проигрывателю.
/// «Ok» — один высокий, «Info» — средний, «Warning» — два низких.
/// </summary>
public sealed class ScanTonePlayer
{
    private readonly Action<byte[]> _play;
    private readonly Dictionary<ScanTone, byte[]> _made = new();

    public ScanTonePlayer(Action<byte[]> play) => _play = play;

    public void Play(ScanTone tone)
    {
        if (!_made.TryGetValue(tone, out var wav))
        {
            wav = tone switch
            {
                ScanTone.Ok => ToneWav.Make((1800, 90)),
                ScanTone.Info => ToneWav.Make((1200, 90)),
                _ => ToneWav.Make((440, 120), (0, 60), (440, 120)),
            };
            _made[tone] = wav;
        }
        _play(wav);
    }
}
