using System.Diagnostics;

namespace Garvora.Core.Support;

/// <summary>
/// Проигрывает WAV из памяти внешним проигрывателем звука Linux: данные идут ему на вход.
/// По умолчанию — первый найденный в PATH из pw-play, paplay, aplay; нет ни одного — звука нет,
/// одна строка в журнале.
/// </summary>
public sealed class LinuxWavPlayer
{
    private static readonly (string Command, string[] Args)[] Known =
    [
        ("pw-play", ["-"]),
        ("paplay", []),
        ("aplay", ["-q", "-"]),
    ];

    private readonly Lazy<(string Command, IReadOnlyList<string> Args)?> _player;
    private readonly ICoreLog? _log;
    private bool _told;

    /// <param name="command">Проигрыватель; null — искать известные в PATH.</param>
    /// <param name="args">Его аргументы, читающие WAV со входа.</param>
    public LinuxWavPlayer(string? command = null, IReadOnlyList<string>? args = null, ICoreLog? log = null)
    {
        _log = log;
        _player = new(() => command is not null
            ? (command, args ?? [])
            : Known.Where(k => OnPath(k.Command)).Select(k => ((string, IReadOnlyList<string>)?)(k.Command, k.Args)).FirstOrDefault());
    }

    /// <summary>Запускает проигрывание и не ждёт его конца.</summary>
    public void Play(byte[] wav)
    {
        if (_player.Value is not { } player)
        {
            if (!_told)
            {
                _told = true;
                _log?.Info("sound", "нет проигрывателя звука (pw-play, paplay, aplay)");
            }

            return;
        }

        var start = new ProcessStartInfo(player.Command) { RedirectStandardInput = true, UseShellExecute = false };
        foreach (var arg in player.Args)
        {
            start.ArgumentList.Add(arg);
        }

        _ = Task.Run(async () =>
        {
            try
            {
                using var process = Process.Start(start)!;
                await process.StandardInput.BaseStream.WriteAsync(wav).ConfigureAwait(false);
                process.StandardInput.Close();
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
            {
                _log?.Warn("sound", $"{player.Command}: {e.Message}");
            }
        });
    }

    private static bool OnPath(string command)
        => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir, command)));
}
