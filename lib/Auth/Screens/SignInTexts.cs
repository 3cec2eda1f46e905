/*
 * Holds every caption and message of the sign-in screen in two sets, Russian and English;
 * SignInFlow picks a set by its language, the view reads captions from it, and Of turns a failure
 * into a message.
 */
namespace Garvora.Auth.Screens;

/// <summary>Надписи и сообщения экрана входа на языке интерфейса.</summary>
public sealed record SignInTexts(
    string Email,
    string SendCode,
    string CodeSentTo,
    string Code,
    string SignIn,
    string Back,
    string DeviceHint,
    string Cancel,
    string Social,
    string NotConfigured,
    string Network,
    string UnknownAccount,
    string InvalidCode,
    string Revoked,
    string Expired,
    string SocialFailed,
    IReadOnlyDictionary<string, string> DeviceAs)
{
    /// <summary>
    /// Arguments are positional and must keep the parameter order above; the DeviceAs keys match
    /// the SignInOptions.DeviceCodeAs entries, and the view fills {0} in CodeSentTo and DeviceHint
    /// with string.Format.
    /// </summary>
    public static readonly SignInTexts Russian = new(
        "E-mail сотрудника", "Получить код", "Код отправлен на {0}", "Код из письма", "Войти", "Назад",
        "Откройте {0} и введите код", "Отмена", "Войти через браузер",
        "Адрес облака не задан", "Нет связи с облаком", "Сотрудника с таким e-mail нет",
        "Неверный или просроченный код", "Вход отозван, войдите заново", "Код устройства истёк, начните заново",
        "Вход через браузер не подтверждён",
        new Dictionary<string, string> { ["device"] = "Войти кодом для кассы", ["self"] = "Войти кодом под собой" });

    public static readonly SignInTexts English = new(
        "Staff e-mail", "Get a code", "Code sent to {0}", "Code from the e-mail", "Sign in", "Back",
        "Open {0} and enter the code", "Cancel", "Sign in with the browser",
        "The cloud address is not set", "The cloud can't be reached", "No staff member has this e-mail",
        "Wrong or expired code", "Sign-in was revoked, sign in again", "The device code expired, start again",
        "Browser sign-in was not confirmed",
        new Dictionary<string, string> { ["device"] = "Sign in this register with a code", ["self"] = "Sign in as me with a code" });

    /// <summary>
    /// Any tag starting with "ru" in any case picks Russian, so "ru-RU" and "RU" both do; "uk",
    /// "de" or an empty string fall back to English.
    /// </summary>
    public static SignInTexts For(string language) => language.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Russian : English;

    /// <summary>
    /// Any error without its own branch shows the Revoked text; SocialFailed is never returned
    /// here, because SignInFlow sets it itself.
    /// </summary>
    public string Of(AuthError error) => error switch
    {
        AuthError.NotConfigured => NotConfigured,
        AuthError.Network => Network,
        AuthError.UnknownAccount => UnknownAccount,
        AuthError.InvalidCode => InvalidCode,
        AuthError.Expired => Expired,
        _ => Revoked,
    };
}
