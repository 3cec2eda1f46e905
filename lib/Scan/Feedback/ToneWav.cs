namespace Garvora.Scan.Feedback;

/// <summary>
/// Короткие звуковые сигналы сканера: тоны (частота Гц, 0 — тишина; длительность мс) подряд как WAV
/// (PCM 16 бит, моно, 22 050 Гц) — для любого проигрывателя WAV.
/// </summary>
public static class ToneWav
{
    public const int Rate = 22050;

    public static byte[] Make(params (int Hz, int Ms)[] parts)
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
        using var buf = new MemoryStream();
        using var w = new BinaryWriter(buf);
        var data = samples.Count * 2;
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(data);
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return buf.ToArray();
    }
}
