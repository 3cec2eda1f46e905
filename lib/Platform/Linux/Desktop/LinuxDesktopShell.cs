/*
 * Keeps one running instance per product and user on the Linux desktop. Start first tries to
 * connect to the product's Unix socket. If something listens there, the arguments are sent as one
 * JSON line and this process should exit; otherwise it binds the socket, and the new shell serves
 * later starts in the background. Each handed-over start is parsed into a LaunchRequest and raised
 * through Launched, on the UI thread once Attach has bound a window. Attach also adds the tray
 * icon and a shutdown check that Quit bypasses, and Dispose stops serving and removes the socket
 * file.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Platform.Linux.Notifications;
using Garvora.Platform.Linux.Protocol;

namespace Garvora.Platform.Linux.Desktop;

/// <summary>
/// Оболочка приложения на рабочем столе Linux: единственный экземпляр через локальный сокет
/// (второй запуск передаёт аргументы первому и выходит), значок в области уведомлений, выход с
/// разрешения приложения.
/// </summary>
public sealed class LinuxDesktopShell : IDisposable
{
    /// <summary>
    /// Caps both sides of a hand-over: the second start waits this long for "ok", and the first
    /// waits this long for the argument line and to send its reply.
    /// </summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(5);

    private readonly LinuxAppIdentity _identity;
    private readonly ICoreLog _log;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// _lifetime and _window stay null until Attach; Deliver and Quit check them to choose their
    /// path.
    /// </summary>
    private IClassicDesktopStyleApplicationLifetime? _lifetime;
    private Window? _window;
    /// <summary>
    /// Set only by Quit, so that its own shutdown skips the QuitAllowed check.
    /// </summary>
    private bool _quitting;

    private LinuxDesktopShell(LinuxAppIdentity identity, IReadOnlyList<string> args, ICoreLog log, LinuxShellRelay? relay)
    {
        _identity = identity;
        _log = log;
        Relay = relay;
        Layout = LinuxAppPaths.For(identity.ProductId);
        Launch = LaunchRequest.Parse(args, identity.Schemes);
        // Only a relay that owns a listener accepts later starts; the loop is not awaited and runs
        // until Dispose cancels _stop.
        if (relay?.Listener is { } listener)
        {
            _ = AcceptAsync(listener, _stop.Token);
        }
    }

    /// <summary>Каталоги данных и кэша продукта.</summary>
    public LinuxAppLayout Layout { get; }

    /// <summary>Канал единственного экземпляра; null — сокет не удалось открыть, приложение работает без него.</summary>
    public LinuxShellRelay? Relay { get; }

    /// <summary>Запуск этого процесса.</summary>
    public LaunchRequest Launch { get; }

    /// <summary>Спрашивается перед выходом по запросу системы; false — выход отменяется.</summary>
    public Func<bool>? QuitAllowed { get; set; }

    /// <summary>Следующий запуск передал аргументы этому экземпляру. После <see cref="Attach"/> —
    /// в потоке интерфейса, окно перед этим выводится вперёд.</summary>
    public event Action<LaunchRequest>? Launched;

    /// <summary>
    /// Первый запуск получает оболочку. Следующий передаёт аргументы первому и получает null:
    /// <paramref name="exitCode"/> 0 — первый принял, 1 — не ответил. С <paramref name="relaunchable"/>
    /// = false запуск ничего не передаёт и работает сам, даже если первый уже есть.
    /// </summary>
    public static LinuxDesktopShell? Start(
        LinuxAppIdentity identity, IReadOnlyList<string> args, ICoreLog log, out int exitCode, bool relaunchable = true)
    {
        exitCode = 0;
        var path = LinuxShellRelay.SocketPath(identity.ProductId, Environment.GetEnvironmentVariable);
        // Two rounds cover one race: if another first start binds the socket between this connect
        // and Listen, the second round connects to it instead.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            if (LinuxShellRelay.TryConnect(path) is { } client)
            {
                // With relaunchable false the running instance is left alone; a relay without a
                // listener gives IsPrimary false, so this process accepts no hand-overs.
                if (!relaunchable)
                {
                    client.Dispose();
                    log.Info("shell", "первый экземпляр уже запущен; этот работает отдельно");
                    return new LinuxDesktopShell(identity, args, log, new LinuxShellRelay(path, null));
                }

                using (client)
                {
                    // Exit code 0 only when the first instance answered "ok"; a silent or failed
                    // peer gives 1, and in both cases the caller gets null and should exit.
                    exitCode = Hand(client, args, log) ? 0 : 1;
                }

                return null;
            }

            try
            {
                return new LinuxDesktopShell(identity, args, log, LinuxShellRelay.Listen(path));
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressAlreadyInUse && attempt == 0)
            {
                // Another first start bound the socket in between: hand over to it.
            }
            catch (Exception e) when (e is SocketException or IOException or UnauthorizedAccessException)
            {
                // Any other socket, IO or access failure, including a second AddressAlreadyInUse,
                // still starts the app, just without single-instance handling.
                log.Warn("shell", "сокет единственного экземпляра не открыт: " + path, e);
                return new LinuxDesktopShell(identity, args, log, null);
            }
        }

        exitCode = 1;
        return null;
    }

    private static bool Hand(Socket client, IReadOnlyList<string> args, ICoreLog log)
    {
        try
        {
            client.ReceiveTimeout = (int)AnswerTimeout.TotalMilliseconds;
            client.SendTimeout = (int)AnswerTimeout.TotalMilliseconds;
            using var stream = new NetworkStream(client);
            // The message is one line: the arguments as a JSON string array, e.g. ["--autostart"],
            // then a newline; the reply is the line "ok".
            stream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(args) + "\n"));
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // Any other reply, or the end of the stream, counts as refused.
            return reader.ReadLine() == "ok";
        }
        catch (Exception e) when (e is IOException or SocketException)
        {
            log.Warn("shell", "первый экземпляр не ответил", e);
            return false;
        }
    }

    private async Task AcceptAsync(Socket listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Socket peer;
            try
            {
                // Cancellation, a disposed listener or any socket error ends the loop quietly; no
                // further starts are accepted after that.
                peer = await listener.AcceptAsync(ct);
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }

            // Each peer is served without awaiting, so a slow one does not hold up the next
            // accept.
            _ = ServeAsync(peer, ct);
        }
    }

    private async Task ServeAsync(Socket peer, CancellationToken ct)
    {
        try
        {
            using var stream = new NetworkStream(peer, ownsSocket: true);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One timeout covers both reading the line and writing the reply.
            timeout.CancelAfter(AnswerTimeout);
            var line = await reader.ReadLineAsync(timeout.Token);
            // An empty stream or the JSON literal null leaves args null: the peer gets no reply
            // and its Hand reports failure.
            var args = line is null ? null : JsonSerializer.Deserialize<string[]>(line);
            if (args is null)
            {
                return;
            }

            // The reply goes out before delivery, so the second start exits with 0 regardless of
            // how this instance then handles the request.
            await stream.WriteAsync("ok\n"u8.ToArray(), timeout.Token);
            Deliver(LaunchRequest.Parse(args, _identity.Schemes));
        }
        catch (Exception e) when (e is IOException or JsonException or OperationCanceledException or SocketException)
        {
            _log.Warn("shell", "запрос следующего запуска не разобран", e);
        }
    }

    private void Deliver(LaunchRequest request)
    {
        _log.Info("shell", $"следующий запуск передал аргументы ({request.Args.Count})");
        // Before Attach the event is raised directly on the thread that served the socket, not on
        // the UI thread.
        if (_window is not { } window)
        {
            Launched?.Invoke(request);
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            Show(window);
            Launched?.Invoke(request);
        });
    }

    /// <summary>Привязывает оболочку к окну: значок с пунктом «открыть», проверка выхода через
    /// <see cref="QuitAllowed"/>, окно выводится вперёд при следующих запусках.</summary>
    public void Attach(Application app, IClassicDesktopStyleApplicationLifetime lifetime, Window window, Bitmap icon, LinuxShellTexts texts)
    {
        _lifetime = lifetime;
        _window = window;
        // Shutdown is cancelled only when QuitAllowed is set and returns false; with no handler,
        // exit is allowed.
        lifetime.ShutdownRequested += (_, e) =>
        {
            if (!_quitting && QuitAllowed?.Invoke() == false)
            {
                e.Cancel = true;
                _log.Info("shell", "выход отклонён приложением");
            }
        };

        var open = new NativeMenuItem(texts.Open);
        open.Click += (_, _) => Show(window);
        var tray = new TrayIcon
        {
            Icon = new WindowIcon(icon),
            ToolTipText = _identity.DisplayName,
            Menu = new NativeMenu { open },
        };
        tray.Clicked += (_, _) => Show(window);
        // Replaces the application's tray icons with this single one.
        TrayIcon.SetIcons(app, [tray]);
    }

    private static void Show(Window window)
    {
        window.Show();
        // Show alone does not restore a minimized window, so the state is reset before activating.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
    }

    /// <summary>Закрывает приложение, не спрашивая <see cref="QuitAllowed"/>.</summary>
    public void Quit()
    {
        _quitting = true;
        // Falls back to the current application's lifetime when Attach was never called; if
        // neither exists nothing happens. Shutdown is posted so Quit can be called from any
        // thread.
        var lifetime = _lifetime ?? Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        Dispatcher.UIThread.Post(() => lifetime?.Shutdown());
    }

    public void Dispose()
    {
        // Cancelling _stop ends the accept loop and pending reads; disposing the relay closes the
        // listener and deletes the socket file.
        _stop.Cancel();
        Relay?.Dispose();
    }
}

/// <summary>Локальный сокет единственного экземпляра: <c>$XDG_RUNTIME_DIR/garvora-&lt;продукт&gt;.sock</c>,
/// без этой переменной — во временном каталоге с именем пользователя.</summary>
public sealed class LinuxShellRelay(string path, Socket? listener) : IDisposable
{
    public string Path { get; } = path;

    internal Socket? Listener { get; } = listener;

    /// <summary>Этот процесс держит сокет и принимает следующие запуски.</summary>
    public bool IsPrimary => Listener is not null;

    public static string SocketPath(string productId, Func<string, string?> env)
    {
        // Without XDG_RUNTIME_DIR the temp directory may be shared, so the user name goes into the
        // file name to keep users apart.
        var dir = env("XDG_RUNTIME_DIR");
        return dir is { Length: > 0 }
            ? System.IO.Path.Combine(dir, $"{LinuxAppPaths.Vendor}-{productId}.sock")
            : System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"{LinuxAppPaths.Vendor}-{productId}-{Environment.UserName}.sock");
    }

    internal static Socket? TryConnect(string path)
    {
        // No file means no instance, so no socket is created.
        if (!File.Exists(path))
        {
            return null;
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            socket.Connect(new UnixDomainSocketEndPoint(path));
            return socket;
        }
        catch (SocketException)
        {
            // Nobody listens: the file is left from a process that died.
            socket.Dispose();
            return null;
        }
    }

    internal static LinuxShellRelay Listen(string path)
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            // A stale file from a dead process would make Bind fail, so it is removed first.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            socket.Bind(new UnixDomainSocketEndPoint(path));
            // Up to 8 pending connections can wait in the queue.
            socket.Listen(8);
            return new LinuxShellRelay(path, socket);
        }
        catch
        {
            // The socket is released and the error rethrown, so Start decides between retrying and
            // running without a relay.
            socket.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Only the primary owns the socket file; a relay without a listener leaves it to the
        // running instance.
        if (Listener is null)
        {
            return;
        }

        Listener.Dispose();
        try
        {
            // A failed delete is ignored; the next Listen removes a leftover file before binding.
            File.Delete(Path);
        }
        catch (IOException)
        {
        }
    }
}
