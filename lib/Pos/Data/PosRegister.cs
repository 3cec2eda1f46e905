using System.Text.Json.Nodes;

namespace Garvora.Pos.Data;

/// <summary>Состояние кассы в облаке: работает, заперта владельцем издалека или выведена из работы.</summary>
public enum PosRegisterState
{
    Active,
    Locked,
    Retired,
}

/// <summary>Кто и когда сменил состояние кассы и почему.</summary>
public sealed record PosRegisterMark(string? At, string? ByName, string? Reason);

/// <summary>Что показать на кассе: её состояние и отметку о смене.</summary>
public sealed record PosRegisterScreen(PosRegisterState State, PosRegisterMark? Mark)
{
    public static readonly PosRegisterScreen Active = new(PosRegisterState.Active, null);

    /// <summary>Из записи кассы облака ({ApiBase}/registers/{id}); неизвестное состояние — работает.</summary>
    public static PosRegisterScreen Parse(JsonNode? node)
    {
        var state = ((string?)node?["state"])?.ToLowerInvariant() switch
        {
            "locked" => PosRegisterState.Locked,
            "retired" => PosRegisterState.Retired,
            _ => PosRegisterState.Active,
        };
        var mark = node?["at"] is null ? null : new PosRegisterMark((string?)node["at"], (string?)node["byName"], (string?)node["reason"]);
        return new PosRegisterScreen(state, mark);
    }
}

/// <summary>Диагональ экрана кассы, заданная вручную (дюймы; null — определять самой), и когда задана.</summary>
public sealed record PosScreenDiagEntry(double? Inches, string? At);
