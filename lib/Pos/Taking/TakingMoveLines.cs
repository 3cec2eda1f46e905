using System.Globalization;
using Garvora.Core.Models;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

/// <summary>Куда переносятся позиции: другой открытый счёт или новый счёт на свободном столе.</summary>
public abstract record MoveTarget;

public sealed record MoveToBill(string OrderId, string Label) : MoveTarget;

public sealed record MoveToTable(string Id, string Name) : MoveTarget;

/// <summary>Сколько строки переносится.</summary>
public sealed record MoveRef(string LineId, double Quantity);

/// <summary>Строка открытого заказа в листе переноса; Sent — уже ушла на кухню.</summary>
public sealed record MovableLine(string LineId, string Name, double Quantity, bool Sent, bool SoldByWeight);

public sealed record MoveTargets(IReadOnlyList<MoveToBill> OpenBills, IReadOnlyList<MoveToTable> FreeTables);

/// <summary>Лист переноса позиций: строки заказа, куда можно перенести, загрузка, идущий перенос и ошибка.</summary>
public sealed record MoveLinesUi
{
    public bool Loading { get; init; }
    public bool Busy { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<MovableLine> Lines { get; init; } = [];
    public MoveTargets Targets { get; init; } = new([], []);
}

/// <summary>
/// Выбор в листе переноса: сколько каждой строки уходит и куда. Штучная строка идёт по одной, весовая — целиком.
/// </summary>
public sealed class MoveSelection
{
    private readonly Dictionary<string, double> _qty = [];

    public MoveTarget? Target { get; set; }

    public IReadOnlyList<MoveRef> Refs => _qty.Where(q => q.Value > 0).Select(q => new MoveRef(q.Key, q.Value)).ToList();

    public double Of(string lineId) => _qty.GetValueOrDefault(lineId);

    public bool CanDec(MovableLine l) => Of(l.LineId) > 0;

    public bool CanInc(MovableLine l) => Of(l.LineId) < l.Quantity;

    public void Step(MovableLine l, int delta)
    {
        var next = l.SoldByWeight ? (delta > 0 ? l.Quantity : 0) : Of(l.LineId) + delta;
        _qty[l.LineId] = Math.Clamp(next, 0, l.Quantity);
    }

    /// <summary>Есть что и куда переносить, и лист не занят.</summary>
    public bool CanConfirm(MoveLinesUi ui) => !ui.Busy && !ui.Loading && Target is not null && Refs.Count > 0;

    public static string Format(double quantity) => quantity.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>Чем кончился перенос позиций или объединение счетов.</summary>
public abstract record MoveLinesOutcome
{
    public sealed record Done(OrderSummary From, OrderSummary To) : MoveLinesOutcome;
    /// <summary>Перенос отправленных на кухню строк не подтверждён.</summary>
    public sealed record Denied : MoveLinesOutcome;
    /// <summary>У сотрудника нет права менять заказы.</summary>
    public sealed record NoAccess : MoveLinesOutcome;
    /// <summary>Облако не ответило.</summary>
    public sealed record NetworkError : MoveLinesOutcome;
    /// <summary>Облако отказало: счёт закрыт или изменился.</summary>
    public sealed record Rejected : MoveLinesOutcome;
    public sealed record Failed : MoveLinesOutcome;
}

/// <summary>Сообщения переноса позиций из таблицы строк кассы.</summary>
public sealed record MoveLinesTexts(string Done, string Offline, string NetworkError, string Rejected, string Failed)
{
    public static MoveLinesTexts From(PosText text) => new(text["MoveLinesDone"], text["MoveLinesOffline"],
        text["MoveLinesNetworkError"], text["MoveLinesRejected"], text["MoveLinesFailed"]);

    /// <summary>Текст ошибки исхода: null — успех, пустой — показывать нечего (отказ в подтверждении).</summary>
    public string? OutcomeError(MoveLinesOutcome outcome, string noStaffAccess) => outcome switch
    {
        MoveLinesOutcome.Done => null,
        MoveLinesOutcome.Denied => "",
        MoveLinesOutcome.NoAccess => noStaffAccess,
        MoveLinesOutcome.NetworkError => NetworkError,
        MoveLinesOutcome.Rejected => Rejected,
        _ => Failed,
    };

    /// <summary>Лист закрывается после переноса и когда прав нет (повтор не поможет).</summary>
    public static bool ClosesSheet(MoveLinesOutcome outcome) => outcome is MoveLinesOutcome.Done or MoveLinesOutcome.NoAccess;
}

/// <summary>
/// Перенос позиций открытого заказа: лист открывается на дополняемом заказе, строки берутся из облака, цели —
/// другие открытые счета точки и свободные столы. Перенос идёт через контроллер (подтверждение отправленных строк
/// и облако); после успеха лист закрывается (состояние null).
/// </summary>
public sealed class TakingMoveLines
{
    private readonly PosOrderController _controller;
    private readonly MoveLinesTexts _texts;
    private readonly Func<string> _readOnly;
    private readonly Action<string> _toast;
    private readonly Action<Exception> _offline;
    private OrderSummary? _order;
    private IReadOnlyList<TicketLine> _lines = [];

    private TakingMoveLines(PosOrderController controller, MoveLinesTexts texts, Func<string> readOnly,
        Action<string> toast, Action<Exception> offline)
    {
        _controller = controller;
        _texts = texts;
        _readOnly = readOnly;
        _toast = toast;
        _offline = offline;
    }

    public static TakingMoveLines For(PosOrderController controller, MoveLinesTexts texts, Func<string> readOnly,
        Action<string> toast, Action<Exception> offline) => new(controller, texts, readOnly, toast, offline);

    /// <summary>Лист переноса; null — закрыт.</summary>
    public StateCell<MoveLinesUi?> State { get; } = new(null);

    /// <summary>Переносить можно из сохранённого заказа, когда касса умеет переносы.</summary>
    public bool CanOpen => _controller.Taking.Value.TargetOrder is not null && _controller.Moves is not null;

    public async Task OpenAsync(CancellationToken ct = default)
    {
        if (_controller.Taking.Value.TargetOrder is not { } order || _controller.Moves is not { } moves) return;
        _order = order;
        State.Value = new MoveLinesUi { Loading = true };
        try
        {
            var lines = await moves.FetchLinesAsync(order, ct);
            var tables = await moves.FetchTablesAsync(order.LocationId, ct);
            if (State.Value is null) return;
            _lines = lines;
            State.Value = new MoveLinesUi
            {
                // Строки-спутники комбо («комбо:слот») идут за своим комбо и отдельно не переносятся.
                Lines = lines.Where(l => !lines.Any(c => IsPartOf(l, c.LineId)))
                    .Select(l => new MovableLine(l.LineId, l.Name, l.Quantity, l.WorkflowStatus is not null, l.SoldByWeight)).ToList(),
                Targets = TargetsOf(order, tables),
            };
        }
        catch (HttpRequestException e)
        {
            _offline(e);
            if (State.Value is not null) State.Value = new MoveLinesUi { Error = _texts.Offline };
        }
    }

    private MoveTargets TargetsOf(OrderSummary order, IReadOnlyList<TableCode> tables)
    {
        var open = _controller.OpenBills(order.LocationId);
        var bills = open.Where(o => o.OrderId != order.OrderId)
            .Select(o => new MoveToBill(o.OrderId, (o.QrCodeName ?? tables.FirstOrDefault(t => t.Id == o.QrCode)?.Name ?? o.QrCode) is { } table
                ? $"{table} · {PosTableFloor.OrderLabel(o.OrderNumber, o.OrderId)}"
                : PosTableFloor.OrderLabel(o.OrderNumber, o.OrderId)))
            .ToList();
        var busy = open.Where(o => o.QrCode is not null).Select(o => o.QrCode!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var free = tables.Where(t => !busy.Contains(t.Id)).Select(t => new MoveToTable(t.Id, t.Name)).ToList();
        return new MoveTargets(bills, free);
    }

    public async Task ConfirmAsync(IReadOnlyList<MoveRef> refs, MoveTarget target, CancellationToken ct = default)
    {
        if (State.Value is not { Busy: false } ui || _order is not { } order) return;
        State.Value = ui with { Busy = true, Error = null };
        var sent = refs.Any(r => ui.Lines.FirstOrDefault(l => l.LineId == r.LineId)?.Sent == true)
            ? string.Join(", ", refs.Select(r => ui.Lines.FirstOrDefault(l => l.LineId == r.LineId)?.Name ?? r.LineId)) : null;
        refs = [.. refs, .. refs.SelectMany(r => _lines.Where(l => IsPartOf(l, r.LineId)).Select(l => new MoveRef(l.LineId, r.Quantity)))];
        var outcome = await _controller.MoveLinesAsync(order, refs, target, sent, ct);
        if (outcome is MoveLinesOutcome.NetworkError) _offline(new HttpRequestException("перенос позиций: нет ответа"));
        var error = _texts.OutcomeError(outcome, _readOnly());
        if (MoveLinesTexts.ClosesSheet(outcome))
        {
            State.Value = null;
            _toast(error ?? _texts.Done);
            return;
        }
        if (State.Value is { } still) State.Value = still with { Busy = false, Error = string.IsNullOrEmpty(error) ? null : error };
    }

    private static bool IsPartOf(TicketLine l, string comboLineId) => l.LineId.StartsWith(comboLineId + ":", StringComparison.Ordinal);

    /// <summary>Лист закрыт (кнопкой, назад или извне).</summary>
    public void Dismiss()
    {
        _order = null;
        if (State.Value is not null) State.Value = null;
    }
}
