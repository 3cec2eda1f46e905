using System.Security.Cryptography;
using System.Web;

namespace Garvora.Auth.Screens;

public enum SignInStep
{
    /// <summary>Ввод e-mail (и выбор другого способа).</summary>
    Email,
    /// <summary>Ввод кода из письма.</summary>
    Code,
    /// <summary>Показан код устройства, ждём подтверждения.</summary>
    Device,
}

/// <summary>
/// Шаги входа: e-mail → одноразовый код, код устройства (опрос до подтверждения), соцвход через браузер с
/// возвратом по схеме приложения. Ошибки облака показываются своими словами экрана (<see cref="Texts"/>).
/// </summary>
public sealed class SignInFlow(ISignInBackend backend, SignInOptions options)
{
    private CancellationTokenSource? _device;
    private string? _socialState;

    public SignInOptions Options { get; } = options;

    /// <summary>Язык надписей и сообщений.</summary>
    public string Language { get; set; } = "en";

    public SignInTexts Texts => SignInTexts.For(Language);

    public SignInStep Step { get; private set; }

    /// <summary>E-mail, на который отправлен код.</summary>
    public string Email { get; private set; } = "";

    /// <summary>Код устройства на шаге <see cref="SignInStep.Device"/>.</summary>
    public DeviceCodeStart? Device { get; private set; }

    /// <summary>Сообщение о последней неудаче; null — неудачи нет.</summary>
    public string? Error { get; private set; }

    public bool Busy { get; private set; }

    public bool CanSocial => backend.SocialUrl("") is not null;

    /// <summary>Состояние поменялось (шаг, ошибка, занятость).</summary>
    public event Action? Changed;

    public event Action<SignedInEvent>? SignedIn;

    private async Task RunAsync(Func<Task> step)
    {
        Busy = true;
        Error = null;
        Changed?.Invoke();
        try
        {
            await step();
        }
        catch (AuthException e)
        {
            Error = Texts.Of(e.Error);
        }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }

    private void Done(SignedInEvent e)
    {
        Step = SignInStep.Email;
        Device = null;
        SignedIn?.Invoke(e);
    }

    public Task SendCodeAsync(string email) => RunAsync(async () =>
    {
        await backend.RequestCodeAsync(email, default);
        Email = email.Trim();
        Step = SignInStep.Code;
    });

    public Task VerifyCodeAsync(string code) => RunAsync(async () =>
    {
        await backend.VerifyCodeAsync(Email, code, default);
        Done(new SignedInEvent(SignInVia.EmailCode, null));
    });

    /// <summary>Назад к вводу e-mail; ожидание кода устройства прекращается.</summary>
    public void Back()
    {
        _device?.Cancel();
        Device = null;
        Error = null;
        Step = SignInStep.Email;
        Changed?.Invoke();
    }

    /// <summary>Получает код устройства и опрашивает облако, пока код не подтвердят, не истечёт или не отменят.</summary>
    public async Task StartDeviceAsync(string asWho)
    {
        _device?.Cancel();
        var cts = _device = new CancellationTokenSource();
        DeviceCodeStart? start = null;
        await RunAsync(async () =>
        {
            start = await backend.StartDeviceAsync(asWho, cts.Token);
            Device = start;
            Step = SignInStep.Device;
        });
        if (start is null)
        {
            return;
        }

        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(start.Interval), cts.Token);
                try
                {
                    if (await backend.PollDeviceAsync(start, cts.Token) is { } device)
                    {
                        Done(new SignedInEvent(SignInVia.DeviceGrant, device));
                        return;
                    }
                }
                catch (AuthException e) when (e.Error == AuthError.Network)
                {
                    // Сеть пропала — код ещё действует, опрос продолжается.
                    Error = Texts.Network;
                    Changed?.Invoke();
                }
                catch (AuthException e)
                {
                    Back();
                    Error = Texts.Of(e.Error);
                    Changed?.Invoke();
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Открывает страницу соцвхода в браузере; облако вернёт вход по схеме приложения.</summary>
    public void StartSocial()
    {
        _socialState = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        if (backend.SocialUrl(_socialState) is { } url)
        {
            backend.Open(url);
        }
    }

    /// <summary>Возврат соцвхода (<c>scheme://auth?code=…&amp;state=…</c>): код обменивается на вход, если state
    /// совпадает с начатым здесь соцвходом.</summary>
    public Task CompleteSocialAsync(string uri) => RunAsync(async () =>
    {
        var query = HttpUtility.ParseQueryString(new Uri(uri).Query);
        if (_socialState is null || query["state"] != _socialState || query["code"] is not { Length: > 0 } code)
        {
            Error = Texts.SocialFailed;
            return;
        }
        _socialState = null;
        await backend.ExchangeSocialAsync(code, default);
        Done(new SignedInEvent(SignInVia.Social, null));
    });
}
