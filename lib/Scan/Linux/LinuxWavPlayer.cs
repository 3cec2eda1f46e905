using System.Diagnostics;
using Garvora.Core.Support;

namespace Garvora.Scan.Linux;

/// <summary>
/// Проигрывает короткий WAV (звук скана) через ALSA: <c>aplay -q</c> читает звук со стандартного ввода. Без aplay
/// или звуковой карты звук пропускается; о первой неудаче пишется в журнал, дальше — молча.
/// </summary>
public sealed class LinuxWavPlayer
{
    private readonly string _command;
    private readonly string? _device;
    private readonly ICoreLog? _log;
    private int _failed;

    public LinuxWavPlayer() : this(null, null, null) { }

    /// <param name="command">Проигрыватель (по умолчанию aplay).</param>
    /// <param name="device">Устройство ALSA (-D); null — по умолчанию.</param>
    public LinuxWavPlayer(string? command, string? device, ICoreLog? log)
    {
        _command = string.IsNullOrWhiteSpace(command) ? "aplay" : command;
        _device = device;
        _log = log;
    }

    public void Play(byte[] wav) => _ = PlayAsync(wav);

    private async Task PlayAsync(byte[] wav)
    {
        try
        {
            var start = new ProcessStartInfo(_command)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add("-q");
            if (_device is { Length: > 0 } d) { start.ArgumentList.Add("-D"); start.ArgumentList.Add(d); }
            start.ArgumentList.Add("-");
            using var p = Process.Start(start) ?? throw new InvalidOperationException(_command + " не запустился");
            await p.StandardInput.BaseStream.WriteAsync(wav);
            p.StandardInput.Close();
            await p.WaitForExitAsync();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            if (Interlocked.Exchange(ref _failed, 1) == 0) _log?.Warn("scan", "звук скана не проигрывается: " + _command, e);
        }
    }
}
