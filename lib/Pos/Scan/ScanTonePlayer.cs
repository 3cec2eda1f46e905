namespace Garvora.Pos.Scan;

/// <summary>
/// Звуки скана: короткий сигнал (WAV, 16 бит, моно) для каждого <see cref="ScanTone"/> отдаётся проигрывателю.
/// «Ok» — один высокий, «Info» — средний, «Warning» — два низких.
/// </summary>
public sealed class ScanTonePlayer
{
    private const int Rate = 22050;
    private readonly Action<byte[]> _play;
    private readonly Dictionary<ScanTone, byte[]> _made = new();

    public ScanTonePlayer(Action<byte[]> play) => _play = play;

    public void Play(ScanTone tone)
    {
        if (!_made.TryGetValue(tone, out var wav))
        {
            wav = tone switch
            {
                ScanTone.Ok => Wav([(1800, 90)]),
                ScanTone.Info => Wav([(1200, 90)]),
                _ => Wav([(440, 120), (0, 60), (440, 120)]),
            };
            _made[tone] = wav;
        }
        _play(wav);
    }

    /// <summary>Тоны (частота Гц, 0 — тишина; длительность мс) подряд.</summary>
    private static byte[] Wav((int Hz, int Ms)[] parts)
    {
        var samples = new List<short>();
        foreach (var (hz, ms) in parts)
        {
            var n = Rate * ms / 1000;
            for (var i = 0; i < n; i++)
            {
                // Края смягчены, чтобы не щёлкало.
                var edge = Math.Min(1.0, Math.Min(i, n - i) / (Rate * 0.005));
                samples.Add(hz == 0 ? (short)0 : (short)(Math.Sin(2 * Math.PI * hz * i / Rate) * 9000 * edge));
            }
        }
        using var ms2 = new MemoryStream();
        using var w = new BinaryWriter(ms2);
        var data = samples.Count * 2;
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(data);
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return ms2.ToArray();
    }
}
