using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.Coupon;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Ui;

/// <summary>The check's coupon row: the code field with Apply (and the till's one-tap codes), or the applied coupon
/// with its discount and Remove; and the answer of the last check.</summary>
public static class PosCouponView
{
    /// <summary>The last check's answer: applied (with the discount when known) or the refusal.</summary>
    public static Control Feedback(string? locale, PosCouponCheckResult result, bool applied)
    {
        var t = PosCouponTexts.ForLocale(locale);
        return result.Ok && applied
            ? Ux.Banner("✓ " + t.Label + (result.Discount is { } d ? " · −" + d.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : ""),
                BannerTone.Success, Ux.Id("pos-coupon-ok"))
            : Ux.Banner(result.Text ?? t.ReasonText("unknown"), BannerTone.Warning, Ux.Id("pos-coupon-refused"));
    }

    public static Control Row(string? locale, TicketCoupon? coupon, double amount, IReadOnlyList<string> quickCodes, string code,
        bool checking, Func<string, Task> apply, Action remove)
    {
        var t = PosCouponTexts.ForLocale(locale);
        if (coupon is not null)
        {
            var row = new DockPanel { LastChildFill = true };
            var drop = Ux.Button(t.Remove, Ux.Id("pos-coupon-remove"), remove, ButtonKind.Quiet);
            DockPanel.SetDock(drop, Dock.Right);
            row.Children.Add(drop);
            row.Children.Add(Ux.Text(t.Label + " · " + coupon.Code + (amount > 0 ? " · −" + amount.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : ""),
                "Garvora.Text.Body", null, bold: true));
            return Ux.Group("pos-coupon-applied", row, t.Label);
        }
        var input = Ux.Input(Ux.Id("pos-coupon-code"), t.Placeholder, code, maxLength: 40);
        input.IsEnabled = !checking;
        var go = Ux.Button(t.Apply, Ux.Id("pos-coupon-apply"), () =>
        {
            if ((input.Text ?? "").Trim() is { Length: > 0 } typed) _ = apply(typed);
        }, ButtonKind.Primary, !checking);
        go.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        var line = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(go, Dock.Right);
        line.Children.Add(go);
        line.Children.Add(input);
        var col = Ux.Column(6, line);
        if (quickCodes.Count > 0)
        {
            var chips = new WrapPanel();
            foreach (var c in quickCodes)
            {
                var chip = Ux.Chip(c, string.Equals(c, code, StringComparison.OrdinalIgnoreCase), Ux.Id("pos-coupon-quick-" + c),
                    () => { if (!checking) _ = apply(c); });
                chip.Margin = new Avalonia.Thickness(0, 0, 6, 6);
                chips.Children.Add(chip);
            }
            col.Children.Add(chips);
        }
        return Ux.Group("pos-coupon-row", col, t.Label);
    }
}

/// <summary>The check discount sheet's percent presets.</summary>
public static class PosDiscountPercent
{
    public static PosDiscountPresets DiscountPresets { get; } = new(PosCheckDiscount.Presets);
}

/// <summary>Percent presets laid out as a wrap of controls, one per preset.</summary>
public sealed record PosDiscountPresets(IReadOnlyList<int> Values)
{
    public WrapPanel WrapPanelOf(Func<int, Control> make)
    {
        var panel = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var v in Values)
        {
            var c = make(v);
            c.Margin = new Avalonia.Thickness(0, 0, 6, 6);
            panel.Children.Add(c);
        }
        return panel;
    }
}
