using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// <summary>The cash entry pad: digits, one decimal point and backspace.</summary>
internal static class CashPad
{
    /// <summary>Integer digits accepted before the fraction to avoid runaway display values.</summary>
    public const int MaxIntDigits = 9;

    public static IReadOnlyList<string[]> Rows(int decimals) =>
    [
        new[] { "7", "8", "9" },
        new[] { "4", "5", "6" },
        new[] { "1", "2", "3" },
        decimals > 0 ? new[] { "dot", "0", "00", "back" } : new[] { "00", "0", "back" },
    ];

    public static string Label(string key) => key switch
    {
        "dot" => ".",
        "back" => "⌫",
        _ => key,
    };

    /// <summary>Apply one pad key to the amount text.</summary>
    public static string Press(string text, string key, int decimals)
    {
        text ??= "";
        switch (key)
        {
            case "back":
                // Backspace on empty text is a no-op. Otherwise it drops the last character,
                // separator included.
                return text.Length == 0 ? text : text[..^1];
            case "dot":
                // The point is refused when the currency has no fraction, or when either separator
                // is already present. On empty text it yields "0." so there is always a leading
                // digit.
                if (decimals <= 0 || text.IndexOfAny(['.', ',']) >= 0) return text;
                return text.Length == 0 ? "0." : text + ".";
            case "00":
                // Keeps "00" from building leading zeros on empty text or on a lone "0".
                if (text.Length == 0 || text == "0") return text;
                // Each zero goes through Digit, so the fraction and integer limits apply per zero.
                // For example, with 2 decimals "12.3" becomes "12.30", not "12.300".
                return Digit(Digit(text, '0', decimals), '0', decimals);
            default:
                // Any key that is not a single ASCII digit leaves the text unchanged.
                if (key.Length != 1 || !char.IsAsciiDigit(key[0])) return text;
                return Digit(text, key[0], decimals);
        }
    }

    private static string Digit(string text, char d, int decimals)
    {
        var sep = text.IndexOfAny(['.', ',']);
        // The fraction is full once its digit count reaches decimals. For example, with "1.25" and
        // 2 decimals the count is 4-1-1=2, so further digits are ignored.
        if (sep >= 0 && text.Length - sep - 1 >= decimals) return text; // fraction full
        // A lone leading zero is replaced, so "0" then "5" gives "5", and "0" then "0" stays "0".
        if (sep < 0 && text == "0") return d.ToString();
        // Caps only the integer part at MaxIntDigits. Once a separator exists, only the fraction
        // limit applies.
        if (sep < 0 && text.Length >= MaxIntDigits) return text;
        return text + d;
    }

    /// <summary>The cash entry tray, one row of keys per pad row; it holds no host state.</summary>
    public static Control Panel(int decimals, System.Action<string> onKey)
    {
        var panel = new StackPanel { MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var row in Rows(decimals))
        {
            // The column count follows each row's length, so the bottom row can be wider than the
            // digit rows.
            var grid = new UniformGrid { Rows = 1, Columns = row.Length };
            foreach (var key in row)
                grid.Children.Add(MoneyUx.Key(Label(key), Ux.Id("payment-cash-pad-key-" + key), () => onKey(key)));
            panel.Children.Add(grid);
        }
        return Ux.Group("payment-cash-pad", panel);
    }
}

/// <summary>Operator money presentation atoms shared by the payment surface.</summary>
internal static class MoneyUx
{
    /// <summary>The inline result line: info / success / warning / danger text colors.</summary>
    public static string ToneText(BannerTone tone) => tone switch
    {
        BannerTone.Error => "Pos.DangerText",
        BannerTone.Warning => "Pos.WarningText",
        BannerTone.Success => "Pos.SuccessText",
        _ => "Pos.InfoText",
    };

    private static string BannerStyle(BannerTone tone) => tone switch
    {
        BannerTone.Error => "Pos.Banner.Danger",
        BannerTone.Warning => "Pos.Banner.Warning",
        BannerTone.Success => "Pos.Banner.Success",
        _ => "Pos.Banner.Info",
    };

    /// <summary>Paints the text with the tone's foreground.</summary>
    public static T Toned<T>(T text, BannerTone tone) where T : TextBlock
        => Ux.Res(text, TextBlock.ForegroundProperty, ToneText(tone));

    /// <summary>Body text filled with the tone foreground (empty states, inline actions).</summary>
    public static TextBlock ToneLine(string text, BannerTone tone,
        string role = "Pos.Text.Body", bool bold = false, bool emphasize = false)
        => Toned(Ux.Text(text, role, null, bold || emphasize, true), tone);

    /// <summary>Every money value uses the numeric font with tabular numerals.</summary>
    public static T Numeric<T>(T text) where T : TextBlock
    {
        Ux.Res(text, TextBlock.FontFamilyProperty, "Pos.Font.Numeric");
        text.FontFeatures = Garvora.UI.Theme.GarvoraPosStyles.TabularNumerals;
        return text;
    }

    /// <summary>Presentation style for one money value: the requested text step plus, optionally,
    /// its tone's foreground.</summary>
    public static TextBlock Amount(string text, string step = "Total", BannerTone? tone = null)
    {
        // The step is appended to the style key, for example "Total" gives "Pos.Text.Total".
        var line = Ux.Text(text, "Pos.Text." + step, null, false, false);
        // Without a tone the line keeps the style's own foreground.
        if (tone is { } t) Toned(line, t);
        return line;
    }

    /// <summary>The result hero; scales down a step on short windows.</summary>
    public static TextBlock Hero(string text)
    {
        var line = Amount(text, "Hero");
        // As with keys, the compact size is decided only when the hero is built.
        if (LowWindow) Ux.Res(line, TextBlock.FontSizeProperty, "Pos.FontSize.HeroCompact");
        return line;
    }

    /// <summary>Windows at or below the compact threshold get the compact layout (keys, strips,
    /// grid heights). False when unresolved — never compact early.</summary>
    public static bool LowWindow =>
        Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime c
        && c.MainWindow is { } w && w.Bounds.Height is var h && h > 0 && h <= 800;

    /// <summary>A label and value row in a DockPanel. When a valueStep is provided, the value
    /// uses that presentation step; otherwise it is numeric text in the label style.
    /// <paramref name="valueTestId"/> names the value span.</summary>
    public static DockPanel AmountRow(string label, string value, string labelStyle = "Pos.Text.Body",
        string? valueStep = null, bool bold = false, string? valueTestId = null)
    {
        // Without a valueStep the value keeps the label style and bold, plus the numeric font.
        var v = valueStep is not null ? Amount(value, valueStep) : Numeric(Ux.Text(value, labelStyle, null, bold, false));
        // When a test id is given, the value is wrapped in a named group that also carries the
        // value text.
        Control vc = valueTestId is not null ? Ux.Group(valueTestId, v, value) : v;
        var row = Ux.Split(Ux.Text(label, labelStyle, null, bold, true), vc);
        v.VerticalAlignment = VerticalAlignment.Center;
        row.Margin = new Thickness(0, 2, 0, 2);
        return row;
    }

    /// <summary>A banner frame styled by the tone.</summary>
    public static Border ToneBox(Control child, BannerTone tone) =>
        new Border { Child = child }.Pos(BannerStyle(tone));

    /// <summary>A container with the shared surface style.</summary>
    public static Border Surface(Control child) =>
        new Border { Child = child }.Pos("Pos.Surface");

    /// <summary>A container that asks for operator attention (danger border).</summary>
    public static Border AskBox(Control child) =>
        Ux.Res(Surface(child), Border.BorderBrushProperty, "Pos.Danger");

    /// <summary>A neutral annotation pill: transparent border, muted foreground on a
    /// surface-alt fill.</summary>
    public static Border NeutralPill(string text, string? testId = null)
    {
        var pill = Ux.Pill(text, Brushes.Transparent, Brushes.Transparent, testId);
        Ux.Res(pill, Border.BackgroundProperty, "Pos.BgSurfaceAlt");
        // The cast requires Ux.Pill to return a TextBlock child; any other child throws.
        _ = Ux.Res((TextBlock)pill.Child!, TextBlock.ForegroundProperty, "Pos.TextSecondary");
        return pill;
    }

    /// <summary>A payment-surface key that never takes keyboard focus.</summary>
    public static Button Key(string label, string testId, System.Action onClick,
        bool enabled = true)
    {
        // Not focusable, so tapping a key leaves keyboard focus on whichever field held it.
        // Focus-based checks on this surface rely on that.
        var button = new Button { Content = label, IsEnabled = enabled, Focusable = false,
            Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch };
        Ux.Role(button, "Pos.Button.Key");
        // LowWindow is read once at construction, so a key built earlier keeps its height after
        // the window is resized.
        if (LowWindow) Ux.Res(button, Layoutable.MinHeightProperty, "Pos.Size.KeyCompact");
        if (testId is not null) AutomationProperties.SetAutomationId(button, testId);
        // The accessible name is the visible label, so backspace is announced by its glyph.
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>A payment-surface quick key: a toggle chip styled as a key. Taller on low
    /// windows.</summary>
    public static ToggleButton QuickKey(string label, bool selected, string? testId,
        System.Action onClick)
    {
        // The click action is handed to ChipButton; no Click handler is attached here.
        var key = new Garvora.Pos.App.Ui.ChipButton(onClick)
        {
            Content = label, IsChecked = selected,
            Margin = new Thickness(0, 0, 8, 8),
        };
        Ux.Role(key, "Pos.Button.Key");
        Ux.Res(key, TemplatedControl.FontSizeProperty, "Pos.FontSize.KeyQuick");
        Ux.Res(key, TemplatedControl.PaddingProperty, "Pos.Padding.Button");
        if (LowWindow) Ux.Res(key, Layoutable.MinHeightProperty, "Pos.Size.KeyCompact");
        if (testId is not null) AutomationProperties.SetAutomationId(key, testId);
        AutomationProperties.SetName(key, label);
        return key;
    }

    /// <summary>The amount variant box: mono, tabular, line-total size.</summary>
    public static TextBox AmountField(TextBox box)
    {
        Ux.Res(box, TemplatedControl.FontFamilyProperty, "Pos.Font.Numeric");
        Ux.Res(box, TemplatedControl.FontSizeProperty, "Pos.FontSize.LineTotal");
        box.FontFeatures = Garvora.UI.Theme.GarvoraPosStyles.TabularNumerals;
        return box;
    }

    /// <summary>Operator touch target: the shared minimum height.</summary>
    public static T Target<T>(T e) where T : Layoutable =>
        Ux.Res(e, Layoutable.MinHeightProperty, "Pos.Size.Target");

    /// <summary>Square secondary controls keep their width at the same operator floor.</summary>
    public static T SquareTarget<T>(T e) where T : Layoutable =>
        Target(Ux.Res(e, Layoutable.MinWidthProperty, "Pos.Size.Target"));

    /// <summary>An indeterminate progress hairline in the shared accent on the alt track,
    /// without a border.</summary>
    public static ProgressBar Busy(double height = 4, Thickness? margin = null)
    {
        // Zero minimums let the requested height, 4 by default, hold against any larger minimum
        // from the theme.
        var bar = new ProgressBar { IsIndeterminate = true, Height = height, MinHeight = 0, MinWidth = 0,
            Margin = margin ?? new Thickness(0, 8, 0, 0) };
        Ux.Res(bar, TemplatedControl.ForegroundProperty, "Pos.Accent");
        Ux.Res(bar, TemplatedControl.BackgroundProperty, "Pos.BgSurfaceAlt");
        bar.BorderThickness = new Thickness(0);
        return bar;
    }
}
