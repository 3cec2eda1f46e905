using Garvora.Core.Config;
using Garvora.Core.Support;

namespace Garvora.Core.Update;

/// <summary>
/// Откуда брать ленту обновлений, по порядку: адрес из настройки <see cref="UrlEnv"/> (облако-заменитель,
/// пока нет входа), API бренда текущей сессии, последний бренд, с которым лента отвечала, домен региона.
/// Страна уходит в запрос, чтобы облако выбрало зеркало.
/// </summary>
public sealed class UpdateSourceLadder(
    Func<BrandConfig?> sessionBrand,
    Func<string?> lastBrand,
    Func<string?> region,
    Func<CancellationToken, Task<string?>> country,
    Action<string> saveLast,
    ICoreLog log,
    Func<string, string?>? env = null)
{
    /// <summary>Базовый адрес API для ленты обновлений (например <c>http://127.0.0.1:5080/api</c>).</summary>
    public const string UrlEnv = "GARVORA_UPDATE_URL";

    private string? _country;
    private bool _countryAsked;

    /// <summary>Одна ступень: базовый адрес API и домен бренда, который запомнить, если она ответила.</summary>
    public sealed record Step(string ApiBase, string? Domain);

    public IReadOnlyList<Step> Steps()
    {
        var steps = new List<Step>();
        void Add(string? apiBase, string? domain)
        {
            if (!string.IsNullOrWhiteSpace(apiBase) && steps.All(s => s.ApiBase != apiBase.TrimEnd('/')))
            {
                steps.Add(new Step(apiBase.TrimEnd('/'), domain));
            }
        }

        Add((env ?? Environment.GetEnvironmentVariable)(UrlEnv), null);
        if (sessionBrand() is { } brand)
        {
            Add(brand.ApiBase, brand.Domain);
        }

        foreach (var domain in new[] { lastBrand(), region() })
        {
            if (!string.IsNullOrWhiteSpace(domain))
            {
                Add($"https://{domain}/api", domain);
            }
        }

        return steps;
    }

    /// <summary>Страна для запроса; спрашивается один раз за процесс.</summary>
    public async Task<string?> CountryAsync(CancellationToken ct)
    {
        if (!_countryAsked)
        {
            _country = await country(ct).ConfigureAwait(false);
            _countryAsked = true;
        }

        return _country;
    }

    /// <summary>Ступень ответила: её домен запоминается как последний рабочий.</summary>
    public void Worked(Step step)
    {
        if (step.Domain is { } domain && domain != lastBrand())
        {
            log.Info("update", "лента обновлений отвечает через " + domain);
            saveLast(domain);
        }
    }
}
