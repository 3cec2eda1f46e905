using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Pos.App.Strings;

namespace Garvora.Pos.App.Session;

/// <summary>Лист «заявить чаевые»: открыт ли, идёт ли запрос, сколько уже заявлено сегодня, ошибка.</summary>
public sealed record TipDeclareUiState(bool Open = false, bool Busy = false, double? Declared = null, string? Error = null);

/// <summary>
/// Заявление наличных чаевых сотрудника за смену ({ApiBase}/staff/tips): кто работает на кассе (оператор по PIN, а
/// без него — вошедший), точка смены, сумма. При открытии читается, сколько он уже заявил сегодня.
/// </summary>
public sealed class PosTipDeclare(PosSession session)
{
    public StateCell<TipDeclareUiState> State { get; } = new(new TipDeclareUiState());

    private string? Sub => session.Operator.Value.Operator?.Sub ?? session.Me.Value?.Sub;

    public async Task OpenAsync()
    {
        State.Value = new TipDeclareUiState(Open: true, Busy: true);
        double? declared = null;
        try
        {
            var answer = await session.StaffApi.GetAsync("staff/tips?sub=" + Uri.EscapeDataString(Sub ?? ""), session.Life);
            declared = (double?)answer?["total"];
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !session.Life.IsCancellationRequested)
        {
            session.Log.Warn("tips", "заявленные чаевые", e);
        }
        if (State.Value.Open) State.Value = State.Value with { Busy = false, Declared = declared };
    }

    public void Close()
    {
        if (!State.Value.Busy) State.Value = new TipDeclareUiState();
    }

    /// <summary>Заявляет сумму (больше нуля); успех — лист закрывается с сообщением, сбой — ошибка на листе.</summary>
    public async Task DeclareAsync(double amount)
    {
        if (amount <= 0 || State.Value.Busy) return;
        State.Value = State.Value with { Busy = true, Error = null };
        try
        {
            await session.StaffApi.PostAsync("staff/tips", new JsonObject
            {
                ["sub"] = Sub,
                ["locationId"] = session.CurrentLocation?.Id ?? session.Prefs.ShiftLocationId,
                ["amount"] = Math.Round(amount, 2, MidpointRounding.AwayFromZero),
                ["currency"] = session.CurrentLocation?.Currency,
            }, session.Life);
            State.Value = new TipDeclareUiState();
            session.ShowFlash(PosAppStrings.TipDeclareDone + " · " + amount.ToString("0.00", CultureInfo.CurrentCulture));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !session.Life.IsCancellationRequested)
        {
            session.Log.Warn("tips", "заявление чаевых", e);
            State.Value = State.Value with { Busy = false, Error = PosAppStrings.TipDeclareFailed };
        }
    }
}

public sealed partial class PosModels
{
    private PosTipDeclare? _tipDeclare;

    /// <summary>Заявление наличных чаевых за смену.</summary>
    public PosTipDeclare TipDeclare => _tipDeclare ??= new PosTipDeclare(Session);
}
