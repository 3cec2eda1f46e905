using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// Attached marker for POS numeric text fields, so physical keyboard code can
/// distinguish them from behaviour-only IME fields without depending on i18n
/// prompt text or concrete control classes.
/// </summary>
internal static class PosNumericField
{
    /// <summary>
    /// The table holds its TextBox keys weakly, so a marked field can still be collected and its
    /// mark goes with it. Marking the same field again replaces the decimal flag.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBox, Mark> Marks = new();

    public static void Set(TextBox field, bool decimalInput) =>
        Marks.AddOrUpdate(field, new Mark(decimalInput));

    /// <summary>
    /// A marked field counts only while it is editable, enabled and effectively visible.
    /// </summary>
    public static bool Is(object? element) =>
        element is TextBox field
        && !field.IsReadOnly
        && field.IsEnabled
        && field.IsEffectivelyVisible
        && Marks.TryGetValue(field, out _);

    public static bool Decimal(TextBox field) =>
        Marks.TryGetValue(field, out var mark) && mark.Decimal;

    private sealed class Mark(bool decimalInput)
    {
        public bool Decimal { get; } = decimalInput;
    }
}
