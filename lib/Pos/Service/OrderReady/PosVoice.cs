using System.Diagnostics;
using Garvora.Core.Support;

namespace Garvora.Pos.Service.OrderReady;

/// <summary>
/// Голос кассы для вызова заказов: синтез речи программой espeak-ng (пакет Debian). Голоса — языки, которые она
/// знает (<c>espeak-ng --voices</c>); программы нет — голосов нет, и касса молчит.
/// </summary>
public sealed class PosVoice(ICoreLog log, string program = "espeak-ng")
{
    private IReadOnlyList<string>? _voices;

    /// <summary>Языки голосов (например "ru", "en-us"); пусто — синтеза речи нет.</summary>
    public IReadOnlyList<string> Voices => _voices ??= ListVoices();

    /// <summary>Голос для языка кассы: тот же язык, а нет его — первый того же корня ("en" → "en-us"); null — нет.</summary>
    public string? VoiceFor(string? locale)
    {
        var lang = (locale ?? "").Trim().ToLowerInvariant().Replace('_', '-');
        if (lang.Length == 0) return null;
        var root = lang.Split('-')[0];
        return Voices.FirstOrDefault(v => v == lang) ?? Voices.FirstOrDefault(v => v == root)
            ?? Voices.FirstOrDefault(v => v.StartsWith(root + "-", StringComparison.Ordinal));
    }

    /// <summary>Произносит текст голосом <paramref name="voice"/> (null — голос программы); false — не вышло.</summary>
    public async Task<bool> SayAsync(string text, string? voice, string what, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardError = true };
        if (voice is not null)
        {
            psi.ArgumentList.Add("-v");
            psi.ArgumentList.Add(voice);
        }
        psi.ArgumentList.Add("--");
        psi.ArgumentList.Add(text);
        try
        {
            using var p = Process.Start(psi) ?? throw new InvalidOperationException(program);
            await p.WaitForExitAsync(ct);
            if (p.ExitCode == 0) return true;
            log.Warn("voice", $"{what}: {program} вернул {p.ExitCode}: {await p.StandardError.ReadToEndAsync(ct)}");
            return false;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            log.Warn("voice", $"{what}: нет синтеза речи ({program})", e);
            return false;
        }
    }

    private IReadOnlyList<string> ListVoices()
    {
        try
        {
            var psi = new ProcessStartInfo(program, "--voices") { UseShellExecute = false, RedirectStandardOutput = true };
            using var p = Process.Start(psi);
            if (p is null) return [];
            var lines = p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            p.WaitForExit();
            // Строка списка: "Pty Language Age/Gender VoiceName File Other"; первая — заголовок.
            return lines.Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(c => c.Length > 1).Select(c => c[1]).Distinct(StringComparer.Ordinal).ToList();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return [];
        }
    }
}

/// <summary>Заказ с витрины: номер заказа, набранный строго (только цифры, без ведущих нулей, до 9 знаков).</summary>
public sealed record PosImportedOrder(string Digits)
{
    public static PosImportedOrder? ParseStrict(string? raw)
    {
        var s = (raw ?? "").Trim();
        if (s.Length == 0 || s.Length > 9 || !s.All(char.IsAsciiDigit)) return null;
        s = s.TrimStart('0');
        return s.Length == 0 ? null : new PosImportedOrder(s);
    }
}

public static partial class PosOrderReady
{
    /// <summary>
    /// Вызов заказа: голосом (если голоса есть), строкой на табло у кассы и кадром в облако для других устройств
    /// (<paramref name="send"/>). Каждое из них может не выйти; остальные идут.
    /// </summary>
    public static async Task Announce(string domain, string number, string speak, string led, PosVoice? voice,
        string diagnostics, IReadOnlyList<string> voices, string? sayVoice, Func<string, Task>? display,
        Func<string, string, Task<bool>>? send = null)
    {
        var said = voice is not null && voices.Count > 0
            ? voice.SayAsync(speak, sayVoice, diagnostics, CancellationToken.None)
            : Task.FromResult(false);
        // Табло у кассы — мост; без моста или при его сбое вызов идёт дальше.
        if (display is not null)
            try { await display(led); }
            catch (Exception e) when (e is not OperationCanceledException) { }
        if (send is not null) await send(domain, number);
        await said;
    }
}
