using System.Text.Json;
using Garvora.Core.Platform;
using Garvora.Pos.Card;

namespace Garvora.Pos;

/// <summary>Настройки кассы (pos-prefs.json); секретные части — в хранилище секретов моста. Эта часть —
/// связка с мостом по LAN.</summary>
public sealed partial class PosPrefs
{
    private const string BridgePairSecret = "bridge.lan-pair";
    private readonly ISecretStore _bridgeSecrets;

    public PosPrefs(string path, ISecretStore bridgeSecrets)
    {
        Path = path;
        _bridgeSecrets = bridgeSecrets;
    }

    /// <summary>Файл настроек кассы.</summary>
    public string Path { get; }

    /// <summary>Связка с мостом по LAN (с ключом моста — потому целиком в хранилище секретов); null — не привязана.</summary>
    public LanTerminalPair? BridgePair
    {
        get => _bridgeSecrets.Read(BridgePairSecret) is { } json ? JsonSerializer.Deserialize<LanTerminalPair>(json) : null;
        set
        {
            if (value is null)
                _bridgeSecrets.Delete(BridgePairSecret);
            else
                _bridgeSecrets.Write(BridgePairSecret, JsonSerializer.Serialize(value));
        }
    }
}
