using System.Diagnostics;
using Garvora.Core.Support;

namespace Garvora.Auth.UI;

/// <summary>Открывает адрес в браузере рабочего стола (xdg-open).</summary>
public sealed class SystemBrowser(ICoreLog? log)
{
    /// <summary>false — браузер не запустился (нет xdg-open, пустой адрес); причина — в журнале.</summary>
    public bool Open(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("xdg-open", url) { UseShellExecute = false });
            return p is not null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            log?.Warn("browser", "браузер не открылся: " + url, e);
            return false;
        }
    }
}
