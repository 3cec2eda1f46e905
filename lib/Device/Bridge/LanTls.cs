using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garvora.Device.Bridge;

/// <summary>TLS моста по LAN. Сертификат моста самоподписанный, поэтому доверие — не цепочка, а
/// закреплённый при привязке отпечаток (SHA-256 сертификата, hex): другой сертификат не принимается,
/// пока кассу не привяжут заново.</summary>
public static class LanTls
{
    public static string Fingerprint(X509Certificate cert) => Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

    /// <summary>Первые 16 знаков отпечатка группами по 4 — для сверки глазами с экраном моста.</summary>
    public static string ShortFingerprint(string fingerprint)
    {
        var head = fingerprint.Length > 16 ? fingerprint[..16] : fingerprint;
        return string.Join(" ", Enumerable.Range(0, (head.Length + 3) / 4).Select(i => head.Substring(i * 4, Math.Min(4, head.Length - i * 4))));
    }

    /// <summary>Рукопожатие без запроса: какой сертификат мост предъявляет сейчас.</summary>
    public static async Task<string> PresentedAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, cts.Token);
        string? seen = null;
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, _) =>
        {
            seen = cert is null ? null : Fingerprint(cert);
            return cert is not null;
        });
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cts.Token);
        return seen ?? throw new System.Security.Authentication.AuthenticationException("no certificate");
    }

    /// <summary>HTTP-клиент, который говорит только с сертификатом <paramref name="pinned"/>; о чужом
    /// сертификате сообщает <paramref name="mismatch"/> (его отпечаток) и обрывает соединение.</summary>
    public static HttpClient PinnedClient(string pinned, Action<string> mismatch, TimeSpan timeout)
    {
        var handler = new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                {
                    if (cert is null)
                        return false;
                    var presented = Fingerprint(cert);
                    if (string.Equals(presented, pinned, StringComparison.OrdinalIgnoreCase))
                        return true;
                    mismatch(presented);
                    return false;
                },
            },
            PooledConnectionLifetime = TimeSpan.Zero,
        };
        return new HttpClient(handler) { Timeout = timeout };
    }
}
