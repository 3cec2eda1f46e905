using Garvora.Pos.Service.OrderReady;

namespace Garvora.Pos.App.Session;

public sealed partial class PosSession
{
    private PosVoice? _voice;
    private PosCallDisplay? _display;

    /// <summary>Голос кассы (синтез речи) для вызова заказов.</summary>
    public PosVoice Voice => _voice ??= new PosVoice(Log);

    /// <summary>Голоса, которые есть на кассе; пусто — касса не говорит.</summary>
    public IReadOnlyList<string> Voices => Voice.Voices;

    /// <summary>Голос для языка; null — подходящего нет.</summary>
    public string? SayVoice(string? locale) => Voice.VoiceFor(locale);

    /// <summary>Табло вызова у кассы (через мост).</summary>
    public PosCallDisplay? Display => _display ??= new PosCallDisplay(Bridge.DeviceLinkAsync);

    /// <summary>Витрины, чьи заказы вызываются: точки аккаунта (id точки → её имя).</summary>
    public IReadOnlyDictionary<string, PosProperty> Properties =>
        AllLocations.GroupBy(l => l.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => new PosProperty(g.Key, g.First().Name), StringComparer.Ordinal);
}
