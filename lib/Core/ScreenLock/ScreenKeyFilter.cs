namespace Garvora.Core.ScreenLock;

/// <summary>
/// Правила клавиш запертого рабочего места. Ctrl+Shift+F12 — обслуживание (один раз на нажатие,
/// автоповтор не считается). Съедаются сочетания с Alt и Meta (переключение окон, закрытие,
/// смена консоли), сами клавиши Meta и меню; у съеденной клавиши съедается и отпускание.
/// Имена клавиш — имена перечисления клавиш Avalonia (<c>F12</c>, <c>LWin</c>, <c>Tab</c>).
/// </summary>
public sealed class ScreenKeyFilter
{
    private const string ChordKey = "F12";
    private const ScreenModifiers ChordModifiers = ScreenModifiers.Ctrl | ScreenModifiers.Shift;

    private static readonly HashSet<string> AlwaysSwallowed = ["LWin", "RWin", "Apps", "Sleep", "LaunchApplication1", "LaunchApplication2"];

    private readonly HashSet<string> _swallowed = new();
    private bool _chordDown;

    /// <summary>Забывает нажатые клавиши (замок включён заново).</summary>
    public void Reset()
    {
        _swallowed.Clear();
        _chordDown = false;
    }

    public ScreenKeyVerdict Decide(string key, ScreenModifiers modifiers, bool down)
    {
        if (!down)
        {
            if (key == ChordKey)
            {
                _chordDown = false;
            }

            return _swallowed.Remove(key) ? ScreenKeyVerdict.Swallow : ScreenKeyVerdict.Pass;
        }

        if (key == ChordKey && modifiers == ChordModifiers)
        {
            _swallowed.Add(key);
            if (_chordDown)
            {
                return ScreenKeyVerdict.Swallow;
            }

            _chordDown = true;
            return ScreenKeyVerdict.Maintenance;
        }

        if ((modifiers & (ScreenModifiers.Alt | ScreenModifiers.Meta)) != 0 || AlwaysSwallowed.Contains(key))
        {
            _swallowed.Add(key);
            return ScreenKeyVerdict.Swallow;
        }

        return ScreenKeyVerdict.Pass;
    }
}
