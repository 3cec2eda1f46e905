namespace Garvora.Auth.Social;

/// <summary>Приложение для соцвхода: класс окна и схема адреса, по которой облако возвращает вход
/// (<c>{Scheme}://auth?code=…&amp;state=…</c>).</summary>
public sealed record SocialAppConfig(string WindowClass, string Scheme);
