/*
 * Loads the current location's kitchen station sets from the owner's data bucket and lets the
 * cashier pick one; the choice is stored in the register preferences. A single State cell holds
 * the sheet's open, loading and busy flags, the loaded sets, the active set id and the names of
 * closed stations. OpenAsync, WarmAsync and PickAsync all end in LoadAsync, which recomputes the
 * sets and the closed stations from the file and the saved preference.
 */
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Pos.App.Strings;

namespace Garvora.Pos.App.Session;

/// <summary>Набор станций кухни, который можно выбрать для этой кассы.</summary>
public sealed record StationSetOption(string Id, string Name, IReadOnlyList<string> Stations);

/// <summary>Лист выбора набора станций: открыт ли, грузится ли, наборы точки, выбранный, закрытые станции.</summary>
public sealed record StationSetUiState(
    bool Open, bool Loading, bool Busy, IReadOnlyList<StationSetOption> OwnSets, string? ActiveId, IReadOnlyList<string> Closed, string? Error)
{
    /// <summary>
    /// The sheet starts closed with nothing loaded, so Visible is false until a load finds sets.
    /// </summary>
    public static readonly StationSetUiState Initial = new(false, false, false, [], null, [], null);
}

/// <summary>
/// Наборы станций кухни точки (station-sets.json в данных владельца: наборы и станции с признаком «открыта»)
/// и выбор набора на этой кассе (хранится в настройках кассы).
/// </summary>
public sealed class PosStationSetModel
{
    private readonly PosSession _session;

    public PosStationSetModel(PosSession session) => _session = session;

    public StateCell<StationSetUiState> State { get; } = new(StationSetUiState.Initial);

    /// <summary>Пункт меню есть, когда у точки есть наборы.</summary>
    public bool Visible => State.Value.OwnSets.Count > 0;

    public static string PathOf(string ownerId, string locationId) => $"users/{ownerId}/locations/{locationId}/station-sets.json";

    /// <summary>Загружает наборы без показа листа (для пункта меню).</summary>
    public Task WarmAsync() => LoadAsync();

    public async Task OpenAsync()
    {
        State.Value = State.Value with { Open = true, Loading = true, Error = null };
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The saved preference is read first so it can still be shown when there is nothing to
        // load from.
        var active = _session.Prefs.StationSetId;
        try
        {
            if (_session.CurrentLocation?.Id is not { } location || await _session.Auth.Sessions.CurrentOwnerIdAsync(_session.Life) is not { } owner)
            {
                // Without a location or owner, the sets and closed list are cleared but the saved
                // id is kept as ActiveId.
                State.Value = State.Value with { Loading = false, OwnSets = [], ActiveId = active, Closed = [] };
                return;
            }
            var json = JsonNode.Parse(await _session.Storage.DownloadTextAsync(_session.Auth.Sessions.Brand.DataBucket, PathOf(owner, location), _session.Life));
            // Each set needs an id. A missing name falls back to the id, and a missing station
            // list gives an empty one.
            var sets = (json?["sets"] as JsonArray ?? [])
                .Select(s => new StationSetOption((string)s!["id"]!, (string?)s["name"] ?? (string)s["id"]!,
                    (s["stations"] as JsonArray ?? []).Select(x => (string)x!).ToList()))
                .ToList();
            // Only stations whose open flag is explicitly false count as closed. The map goes from
            // id to display name, with the id as the fallback name.
            var closedIds = (json?["stations"] as JsonArray ?? []).Where(s => (bool?)s!["open"] == false)
                .ToDictionary(s => (string)s!["id"]!, s => (string?)s!["name"] ?? (string)s!["id"]!);
            // With no matching active set (all stations), every closed station is in scope.
            // Example: set hot has stations a and b, and b is closed, so Closed holds b's name
            // only.
            var inSet = sets.FirstOrDefault(s => s.Id == active)?.Stations ?? closedIds.Keys.ToList();
            // A stored id that no longer names any set shows as no set.
            State.Value = State.Value with
            {
                Loading = false,
                OwnSets = sets,
                ActiveId = sets.Any(s => s.Id == active) ? active : null,
                Closed = inSet.Where(closedIds.ContainsKey).Select(id => closedIds[id]).ToList(),
            };
        }
        catch (Exception e) when (Garvora.Auth.Storage.StorageErrors.IsNotFound(e))
        {
            // A missing file means the location has no sets: the list empties and the menu item
            // hides.
            State.Value = State.Value with { Loading = false, OwnSets = [], ActiveId = null, Closed = [] };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Network or parse failures keep the last loaded sets and only show an error.
            State.Value = State.Value with { Loading = false, Error = PosAppStrings.SyncLoadFailed };
        }
    }

    /// <summary>Выбирает набор (null — все станции) и закрывает лист.</summary>
    public async Task PickAsync(string? setId)
    {
        State.Value = State.Value with { Busy = true };
        // A null id stores the all-stations choice.
        _session.Prefs.StationSetId = setId;
        State.Value = State.Value with { Busy = false, Open = false, ActiveId = setId };
        // The reload recomputes Closed for the new set. It may still reset ActiveId to null if
        // that set is no longer in the file.
        await LoadAsync();
    }

    public void Dismiss()
    {
        // Ignored while a pick is in progress or when the sheet is already closed.
        if (!State.Value.Busy && State.Value.Open)
        {
            State.Value = State.Value with { Open = false };
        }
    }
}
