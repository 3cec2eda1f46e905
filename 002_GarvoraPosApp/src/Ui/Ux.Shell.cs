using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Garvora.Pos.App.Ui;

public static partial class Ux
{
    /// <summary>
    /// One choice among <paramref name="items"/> as radio buttons, with <paramref name="details"/> under them. The item
    /// whose Id (records with an Id) or label equals <paramref name="selected"/> is checked; a check calls
    /// <paramref name="pick"/>. Each button's test id is <paramref name="idKey"/> plus "-" and its position.
    /// </summary>
    public static Control Radios<T>(IReadOnlyList<T> items, Func<T, string> label, string? selected, Action<T> pick,
        Control? details, string idKey)
    {
        var column = new StackPanel { Spacing = 4 };
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var key = item?.GetType().GetProperty("Id")?.GetValue(item) as string ?? label(item);
            var radio = new RadioButton
            {
                GroupName = idKey,
                Content = label(item),
                IsChecked = key == selected,
            };
            radio.IsCheckedChanged += (_, _) =>
            {
                if (radio.IsChecked == true) pick(item);
            };
            column.Children.Add(Id(radio, idKey + "-" + i));
        }
        if (details is not null) column.Children.Add(details);
        return Group(idKey, column);
    }

    /// <summary>Wraps the text block's text; the same block back.</summary>
    public static TextBlock WithWrap(this TextBlock block)
    {
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }
}

/// <summary>How an input shows its state: plain or as a danger (a wrong value).</summary>
public enum PosInputState
{
    None,
    Danger,
}

/// <summary>The input state of a field (attached): Danger paints its border in the danger color.</summary>
public static class PosInput
{
    public static readonly AttachedProperty<PosInputState> StateProperty =
        AvaloniaProperty.RegisterAttached<TemplatedControl, PosInputState>("State", typeof(PosInput));

    static PosInput()
    {
        StateProperty.Changed.AddClassHandler<TemplatedControl>((c, e) =>
        {
            if (e.GetNewValue<PosInputState>() == PosInputState.Danger)
                c.Res(TemplatedControl.BorderBrushProperty, "Pos.DangerText");
            else
                c.ClearValue(TemplatedControl.BorderBrushProperty);
        });
    }
}

/// <summary>What a question mark beside a row asks: an answer is required or optional.</summary>
public enum QuestionKind
{
    Optional,
    Required,
}

/// <summary>The key a control answers to (attached): it is the control's access key for assistive technology.</summary>
public static class AccessKey
{
    public static readonly AttachedProperty<string?> KeyProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("Key", typeof(AccessKey));

    static AccessKey()
    {
        KeyProperty.Changed.AddClassHandler<Control>((c, e) =>
            AutomationProperties.SetAccessKey(c, e.GetNewValue<string?>()));
    }
}
