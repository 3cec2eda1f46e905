using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Auth;

/// <summary>Закреплённый в настройках адрес облака.</summary>
public sealed record ContourPin(string Cloud)
{
    public string BrandDomain => new Uri(Cloud).Host;
}

/// <summary>
/// Где облако Garvora: адрес берётся из переменной окружения <see cref="EnvVar"/>, иначе из
/// <c>contour.json</c> в данных приложения (<c>{"cloud": "http://127.0.0.1:5080"}</c>). Адреса в коде нет:
/// без настройки вход сообщает, что облако не задано.
/// </summary>
public sealed class AuthContour
{
    public const string EnvVar = "GARVORA_CLOUD";
    public const string FileName = "contour.json";

    private readonly string _file;
    private readonly string? _env;

    public AuthContour(string dataRoot, Func<string, string?> env)
    {
        _file = Path.Combine(dataRoot, FileName);
        _env = env(EnvVar) is { Length: > 0 } v ? v.TrimEnd('/') : null;
    }

    private JsonObject Load()
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(_file)) as JsonObject ?? new JsonObject();
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            return new JsonObject();
        }
    }

    /// <summary>Адрес из файла настроек.</summary>
    public ContourPin? Sticky => (string?)Load()["cloud"] is { Length: > 0 } cloud ? new ContourPin(cloud.TrimEnd('/')) : null;

    /// <summary>Базовый адрес облака: переменная окружения важнее файла.</summary>
    public string? Cloud => _env ?? Sticky?.Cloud;

    public string? BrandDomain => Cloud is { } c ? new Uri(c).Host : null;

    /// <summary>Домен бренда последнего входа.</summary>
    public string? LastBrandDomain => (string?)Load()["lastBrandDomain"];

    public void SaveLastBrandDomain(string domain)
    {
        var all = Load();
        all["lastBrandDomain"] = domain;
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, all.ToJsonString());
    }
}
