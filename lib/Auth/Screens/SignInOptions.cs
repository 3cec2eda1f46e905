namespace Garvora.Auth.Screens;

/// <summary>Как можно войти на экране входа.</summary>
public sealed record SignInOptions
{
    /// <summary>Вход сотрудника: e-mail с одноразовым кодом и код устройства.</summary>
    public static SignInOptions Staff { get; } = new();

    /// <summary>Под кем можно войти кодом устройства (кнопка на каждого); пусто — без кода устройства.</summary>
    public IReadOnlyList<string> DeviceCodeAs { get; init; } = ["device"];
}

/// <summary>Каким путём совершён вход.</summary>
public enum SignInVia
{
    EmailCode,
    DeviceGrant,
    Social,
}

/// <summary>Вход совершён; для кода устройства — под кем и место запуска.</summary>
public sealed record SignedInEvent(SignInVia Via, DeviceSignIn? Device);
