using System.Globalization;
using System.Windows.Input;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Garvora.Pos.App.Session;
using Garvora.UI.Localization;

namespace Garvora.Pos.App.Ui;

/// <summary>Итог разбора суммы из поля: копейки или текст ошибки.</summary>
public readonly record struct MoneyParse(long Minor, string? Error);

public static partial class Ux
{
    private static bool RuUi => GarvoraLanguage.Current.StartsWith("ru", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Подпись значения с ключом (способ, код причины); ключ — её automation id, в тексте строки — «ключ: подпись».</summary>
    public static TextBlock Label(string key, string text)
    {
        var label = new KeyedLabel(key);
        label.Text = text;
        label.Styled(TextStyle("Pos.Text.Label").Item1);
        AutomationProperties.SetAutomationId(label, key);
        return label;
    }

    private sealed class KeyedLabel(string key) : TextBlock
    {
        protected override System.Type StyleKeyOverride => typeof(TextBlock);

        public override string ToString() => key + ": " + Text;
    }

    /// <summary>Количество для глаз: целое без дробной части, иначе до тысячных; <paramref name="unit"/> — с «×».</summary>
    public static string Count(double n, bool unit) =>
        (unit ? "×" : "") + n.ToString(n % 1 == 0 ? "0" : "0.###", CultureInfo.CurrentCulture);

    /// <summary>Шаг «−» выбора количества командой: недоступна, пока идёт работа.</summary>
    public static ICommand? Step(bool busy, System.Func<System.Threading.Tasks.Task> run) => new StepCommand(!busy, run);

    /// <summary>Шаг «+» выбора количества командой.</summary>
    public static ICommand? StepPlus(bool busy, System.Func<System.Threading.Tasks.Task> run) => new StepCommand(!busy, run);

    private sealed class StepCommand(bool enabled, System.Func<System.Threading.Tasks.Task> run) : ICommand
    {
        public event System.EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => enabled;

        public void Execute(object? parameter) => _ = run();
    }

    /// <summary>
    /// Поле суммы формы: текущий текст уходит в <paramref name="text"/>; <paramref name="forceKeys"/> — экранные цифры
    /// под полем (быстрые суммы по ключу формы), <paramref name="sticky"/> — они остаются и без фокуса.
    /// </summary>
    public static Control Amount(PosSession session, string locationId, TextBox field, ref string text, string key,
        bool forceKeys = false, bool sticky = false, System.Func<System.Collections.Generic.IReadOnlyList<Key>?>? frames = null)
    {
        text = field.Text?.Trim() ?? "";
        if (field.Parent is Panel old) old.Children.Remove(field);
        var col = new StackPanel { Spacing = 6 };
        col.Children.Add(field);
        if (!forceKeys && !sticky) return col;
        var keys = new WrapPanel();
        AutomationProperties.SetAutomationId(keys, Id("pos-" + key + "-keys"));
        foreach (var k in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", ",", "⌫" })
        {
            var kk = k;
            var b = Button(k, null, () =>
            {
                var t = field.Text ?? "";
                field.Text = kk == "⌫" ? (t.Length > 0 ? t[..^1] : t) : t + kk;
            }, ButtonKind.Normal, true, width: true);
            b.Margin = new Avalonia.Thickness(0, 0, 4, 4);
            keys.Children.Add(b);
        }
        col.Children.Add(keys);
        return col;
    }

    /// <summary>Сумма из поля в копейках: запятая как точка, не больше <paramref name="decimals"/> знаков после округления.</summary>
    public static MoneyParse ParseMoney(string? text, int decimals, System.MidpointRounding rounding)
    {
        var s = (text ?? "").Trim().Replace(" ", "").Replace(',', '.');
        if (s.Length == 0) return new(0, RuUi ? "Введите сумму." : "Enter an amount.");
        if (!decimal.TryParse(s, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v))
            return new(0, RuUi ? "Это не сумма." : "That isn't an amount.");
        var major = System.Math.Round(v, decimals, rounding);
        if (major <= 0) return new(0, RuUi ? "Сумма должна быть больше нуля." : "The amount must be above zero.");
        return new((long)(major * 100), null);
    }
}
