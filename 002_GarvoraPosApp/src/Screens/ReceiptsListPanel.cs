using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Строки истории чеков с повторным использованием: строка чека держится по его id, пока вид (shape) тот же, и
/// перепривязывается только при смене подписи (signature); строки ушедших чеков идут в запас своего вида.
/// Строятся все строки списка, так что оценка высоты вида (estimate) для прокрутки не нужна.
/// </summary>
public sealed class ReceiptsListPanel : StackPanel
{
    private readonly Func<Control> _create;
    private readonly Action<Control, Receipt> _bind;
    private readonly Func<Receipt, string> _signature;
    private readonly Func<Receipt, string> _shape;
    private Dictionary<string, (Control Cell, string Shape, string Signature)> _live = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Stack<Control>> _spare = new(StringComparer.Ordinal);

    public ReceiptsListPanel(Func<Control> create, Action<Control, Receipt> bind, Func<Receipt, string> signature,
        Func<Receipt, string> shape, Func<string, double> estimate)
    {
        _create = create;
        _bind = bind;
        _signature = signature;
        _shape = shape;
    }

    public void SetItems(IReadOnlyList<Receipt> items)
    {
        var next = new Dictionary<string, (Control Cell, string Shape, string Signature)>(StringComparer.Ordinal);
        var cells = new List<Control>(items.Count);
        foreach (var r in items)
        {
            // Повтор id в списке получает свою строку.
            if (next.ContainsKey(r.Id)) continue;
            var shape = _shape(r);
            var signature = _signature(r);
            if (_live.Remove(r.Id, out var kept) && kept.Shape == shape)
            {
                if (kept.Signature != signature) _bind(kept.Cell, r);
                next[r.Id] = (kept.Cell, shape, signature);
                cells.Add(kept.Cell);
                continue;
            }
            if (kept.Cell is not null) Spare(kept.Shape, kept.Cell);
            var cell = _spare.TryGetValue(shape, out var pool) && pool.Count > 0 ? pool.Pop() : _create();
            _bind(cell, r);
            next[r.Id] = (cell, shape, signature);
            cells.Add(cell);
        }
        foreach (var gone in _live.Values) Spare(gone.Shape, gone.Cell);
        _live = next;
        Children.Clear();
        Children.AddRange(cells);
    }

    private void Spare(string shape, Control cell)
    {
        if (!_spare.TryGetValue(shape, out var pool)) _spare[shape] = pool = new Stack<Control>();
        pool.Push(cell);
    }
}
