using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;

using Garvora.Orders.Hall;
using Garvora.Pos.App.Ui;



namespace Garvora.Pos.App.Screens;


// Floor decor palette theo THEME. Dark: decor pha về màu panel để giảm lóa,
// wall dùng strong border, stairs/elevator viền muted.
// Light hoặc decor trong suốt → unchanged.
internal readonly record struct FloorDecorPalette(bool Dark, uint Panel, uint Muted, uint BorderStrong) {
/// <summary>
/// Share of the panel colour in a toned fill: 0.72 moves 72% of the way toward Panel.
/// </summary>
public const double DarkMix = 0.72;
public static FloorDecorPalette Of(Garvora.UI.Theme.GarvoraPosTheme theme) {
return new FloorDecorPalette(
theme.Base == "dark",
theme.BgPanel & 0x00FFFFFFu,
theme.TextMuted & 0x00FFFFFFu,
theme.BorderStrong & 0x00FFFFFFu);
}
public Garvora.Orders.Hall.FloorDecorStyle Style(Garvora.Orders.Hall.FloorDecorStyle st, string kind) {
if (!Dark || st.Transparent) {
return st;
}
// Walls take the strong border colour as their fill instead of the mix, and keep their stroke.
if (kind == "wall") {
Garvora.Orders.Hall.FloorDecorStyle wall = st;
wall.Fill = BorderStrong;
return wall;
}
uint? stroke;
// Stairs and elevators get a muted outline. Every other kind keeps its own stroke.
if (kind == "stairs" || kind == "elevator") {
stroke = Muted;
}
else {
stroke = st.Stroke;
}
Garvora.Orders.Hall.FloorDecorStyle toned = st;
toned.Fill = Mix(st.Fill, Panel, DarkMix);
toned.Stroke = stroke;
return toned;
}
/// <summary>
/// Blends each RGB channel from a toward b by t, rounding. With a=0x20 (32), b=0xF0 (240) and
/// t=0.72: 32 + 208*0.72 = 181.76, so 182. The alpha byte of the result is always zero.
/// </summary>
public static uint Mix(uint a, uint b, double t) {
uint Ch(int shift) {
uint from = a >> shift & 0xFFu;
uint to = b >> shift & 0xFFu;
return (uint)Math.Round(from + ((double)to - from) * t) & 0xFFu;
}
return (Ch(16) << 16) | (Ch(8) << 8) | Ch(0);
}
}

internal static class ScreenTone {
// Semantic tone token. Map qua theme qua DynamicResource.
// Soft = soft surface.
public const string DangerText = "Pos.DangerText", DangerSoft = "Pos.DangerSoft";
public const string WarningText = "Pos.WarningText", WarningSoft = "Pos.WarningSoft";
public const string SuccessText = "Pos.SuccessText", SuccessSoft = "Pos.SuccessSoft";
public const string InfoText = "Pos.InfoText", InfoSoft = "Pos.InfoSoft";
// Foreground theo resource key.
public static T Fg<T>(this T e, string key) where T : Control
=> e.Res(TextElement.ForegroundProperty, key);
// Text tô màu theo tone key.
public static TextBlock Toned(string text, string key, string style = "Garvora.Text.Caption", bool bold = false)
=> Ux.Text(text, style, null, bold, true).Fg(key);
// Error text: tone DangerText, mặc định role Garvora.Text.Caption.
public static TextBlock Error(string text, string style = "Garvora.Text.Caption", bool bold = false) => Toned(text, DangerText, style, bold);
// Soft surface: nền softKey + bo góc + child, text màu textKey nếu có.
public static Border Soft(Control child, string softKey, Thickness padding, Thickness margin, string? textKey = null) {
Border b = new Border { Child = child, Padding = padding, Margin = margin }
.Res(Border.BackgroundProperty, softKey)
.Res(Border.CornerRadiusProperty, "Pos.RadiusMd");
// TextElement.Foreground is inherited, so text inside the child takes this colour.
if (textKey is not null) b.Res(TextElement.ForegroundProperty, textKey);
return b;
}
// Pill badge: text cỡ Pos.FontSize.Caption đậm + nền fillKey.
public static Border Pill(string text, string textKey, string fillKey, string? testId = null) {
TextBlock t = new TextBlock { Text = text }
.Res(TextBlock.ForegroundProperty, textKey)
.Res(TextBlock.FontSizeProperty, "Pos.FontSize.Caption")
.Res(TextBlock.FontWeightProperty, "Pos.Weight.Bold")
.Res(TextBlock.FontFamilyProperty, "Pos.Font.Ui");
Border b = new Border { Child = t, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
.Res(Border.BackgroundProperty, fillKey)
.Res(Border.CornerRadiusProperty, "Pos.Radius.Badge")
.Res(Border.PaddingProperty, "Pos.Padding.Badge");
// The automation id and name go on the inner TextBlock, not the Border, and the name is the shown
// text.
if (testId is not null) {
Avalonia.Automation.AutomationProperties.SetAutomationId(t, testId);
Avalonia.Automation.AutomationProperties.SetName(t, text);
}
return b;
}
// Paint button: border + background, giữ màu qua các state.
public static Button Paint(this Button b, string borderKey, string backgroundKey) {
b.Res(TemplatedControl.BorderBrushProperty, borderKey)
.Res(TemplatedControl.BackgroundProperty, backgroundKey);
return b.HoldStates(backgroundKey, null, borderKey, false);
}
// Key button role.
public static Button Key(Button b) {
b.Role("Pos.Button.Key");
b.Margin = new Thickness(4);
// A non-focusable key does not take focus when pressed.
b.Focusable = false;
b.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
b.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch;
b.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
return b;
}
}
