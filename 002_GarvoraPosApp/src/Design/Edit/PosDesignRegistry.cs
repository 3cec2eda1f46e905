using Garvora.Pos.App.Design.Shell;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.App.Design.Edit;

/// Элемент экрана продажи, найденный на слое: id элемента, зона, прямоугольник и automation id.
public sealed record PosDesignSurface(string Id, string? Zone, PosDesignBox Box, string AutomationId);

/// <summary>
/// Что сейчас на экране продажи под режимом настройки: элементы с их прямоугольниками и зоны.
/// Настоящий элемент берётся раньше его копии в списке «⋮».
/// </summary>
public sealed class PosDesignRegistry
{
    private readonly List<PosDesignSurface> _items;

    public PosDesignRegistry(IReadOnlyList<PosDesignSurface> items, IReadOnlyDictionary<string, PosDesignBox> zones)
    {
        _items = [.. items];
        Zones = zones;
    }

    public static PosDesignRegistry Empty { get; } = new([], new Dictionary<string, PosDesignBox>());

    public IReadOnlyList<PosDesignSurface> Items => _items;
    public IReadOnlyDictionary<string, PosDesignBox> Zones { get; }

    public PosDesignSurface? Find(string id) =>
        _items.FirstOrDefault(s => s.Id == id && s.AutomationId != PosDesignOverlay.ExtraAutomationId(id))
        ?? _items.FirstOrDefault(s => s.Id == id);

    /// Элемент и зона под точкой; из нескольких элементов — меньший (вложенный).
    public (PosDesignSurface? Surface, string? Zone) HitTest(double x, double y)
    {
        var hit = _items.Where(s => s.Box.Contains(x, y)).OrderBy(s => s.Box.W * s.Box.H).FirstOrDefault();
        var zone = hit?.Zone ?? Zones.Where(z => z.Value.Contains(x, y)).OrderBy(z => z.Value.W * z.Value.H).Select(z => z.Key).FirstOrDefault();
        return (hit, zone);
    }

    /// Ближайший элемент в стороне dir от выбранного (без выбора — первый).
    public string? Near(string? id, PosDesignDirection dir)
    {
        if (id is null || Find(id) is not { } from) return _items.FirstOrDefault()?.Id;
        var best = _items.Where(s => s.Id != id).Select(s =>
        {
            var dx = s.Box.CenterX - from.Box.CenterX;
            var dy = s.Box.CenterY - from.Box.CenterY;
            var (along, across) = dir switch
            {
                PosDesignDirection.Left => (-dx, Math.Abs(dy)),
                PosDesignDirection.Right => (dx, Math.Abs(dy)),
                PosDesignDirection.Up => (-dy, Math.Abs(dx)),
                _ => (dy, Math.Abs(dx)),
            };
            return (s.Id, along, score: along + 2 * across);
        }).Where(t => t.along > 0.5).OrderBy(t => t.score).FirstOrDefault();
        return best.Id ?? id;
    }

    /// Следующий по порядку ids элемент, что есть на экране, с переходом по кругу.
    public string? Next(string? id, int step, IReadOnlyList<string>? ids)
    {
        var order = (ids ?? _items.Select(s => s.Id).ToList()).Where(i => Find(i) is not null).Distinct().ToList();
        if (order.Count == 0) return null;
        var at = id is null ? -1 : order.IndexOf(id);
        if (at < 0) return step >= 0 ? order[0] : order[^1];
        return order[((at + step) % order.Count + order.Count) % order.Count];
    }
}
