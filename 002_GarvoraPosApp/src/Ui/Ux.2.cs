/*
 * Builds the point-of-sale screens' Avalonia controls in code rather than markup: text, buttons,
 * chips, pills, cards, layout panels, inputs, banners and segmented strips, plus a few date and
 * price formatters. Look comes from style classes added through Styled and from theme brushes
 * bound through Res, so a theme switch restyles those parts without rebuilding. Most interactive
 * builders set an automation id when a test id is given and an accessible name, and forward Click
 * to a caller-supplied Action. No state is held: each call returns a fresh control, and selection
 * shown by chips only changes when the caller sets it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Garvora.UI.Theme;


namespace Garvora.Pos.App.Ui;

/// <summary>
///     Shared visual building blocks of the POS.
/// </summary>
public static class Ux
{
    /// <summary>
    /// Minimum height of Button and IconButton, and minimum width of IconButton, in
    /// device-independent units, so each tap target is at least this large.
    /// </summary>
    public const double Touch = 48;

    public static IBrush Argb(uint argb, double alpha = 1)
    {
        // The alpha byte is the colour's own alpha scaled by the factor and rounded; the low three
        // bytes are cut out by byte casts. Example: Argb(0xff2563eb, 0.16) gives alpha round(40.8)
        // = 41 with red 0x25, green 0x63, blue 0xeb. The factor is meant to lie in 0..1.
        return new ImmutableSolidColorBrush(
            Color.FromArgb((byte)Math.Round((argb >> 24 & 0xff) * alpha), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
    }

    public static IBrush Rgb(uint rgb, double alpha = 1)
    {
        // Forces a fully opaque alpha before scaling, so Rgb(0xdc2626, 0.5) yields alpha
        // Math.Round(127.5) = 128.
        return Argb(0xff000000 | rgb, alpha);
    }

    /// <summary>Binds a property to a theme resource through the platform mechanism.</summary>
    public static T Res<T>(this T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        // A dynamic resource binding re-reads the key whenever the resource changes, so the value
        // follows theme switches; the target is returned for chaining.
        target.Bind(property, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(key));
        return target;
    }

    public static T Styled<T>(this T control, string styleKey) where T : StyledElement
    {
        // Adds the class only when it is missing, so calling Styled twice with the same key leaves
        // a single entry.
        if (!control.Classes.Contains(styleKey))
            control.Classes.Add(styleKey);
        return control;
    }

    // ---------------------------------------------------------------------
    // Text
    // ---------------------------------------------------------------------

    public static TextBlock Text(
        string text,
        string style = "Garvora.Text.Body",
        IBrush? color = null,
        bool bold = false,
        bool wrap = true)
    {
        var block = new TextBlock
        {
            Text = text,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }.Styled(style);
        // Colour and weight are set as local values only when asked for, and a local value takes
        // precedence over the style class's setters; otherwise the style decides.
        if (color != null) block.Foreground = color;
        if (bold) block.FontWeight = FontWeight.SemiBold;
        return block;
    }

    public static TextBlock Title(string text)
    {
        // Title, Muted, Caption and Section differ only in the style class handed to Text; all
        // wrap and keep the style's colour.
        return Text(text, "Garvora.Text.Title");
    }

    public static TextBlock Muted(string text)
    {
        return Text(text, "Garvora.Text.Muted");
    }

    public static TextBlock Caption(string text)
    {
        return Text(text, "Garvora.Text.Caption");
    }

    public static TextBlock Section(string text)
    {
        return Text(text, "Garvora.Text.Section");
    }

    // ---------------------------------------------------------------------
    // Buttons
    // ---------------------------------------------------------------------

    public static Button Button(string label, string? testId, System.Action onClick,
        ButtonKind kind = ButtonKind.Normal, bool enabled = true)
    {
        var button = new Button
        {
            Content = label,
            MinHeight = Touch,
            Padding = new Thickness(14, 6),
            IsEnabled = enabled,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // Normal adds no class, so that button keeps the theme's default button look.
        if (kind == ButtonKind.Primary) button.Styled("Garvora.Style.PrimaryButton");
        else if (kind == ButtonKind.Danger) button.Styled("Garvora.Style.DangerButton");

        if (testId != null) AutomationProperties.SetAutomationId(button, testId);
        // The label doubles as the accessible name, while the automation id is set only when a
        // test id is given.
        AutomationProperties.SetName(button, label);
        // Sender and arguments are dropped; onClick runs on every click for as long as the button
        // lives, as the handler is never removed.
        button.Click += (_, _) => onClick();
        return button;
    }

    public static Button IconButton(string glyph, string name, string? testId, System.Action onClick)
    {
        var button = new Button
        {
            Content = new Garvora.UI.Controls.GarvoraIcon { Glyph = PosGlyphs.FromSegoe(glyph) },
            MinWidth = Touch,
            MinHeight = Touch,
        };
        ToolTip.SetTip(button, name);
        button.Styled("Garvora.Style.IconButton");
        if (testId != null) AutomationProperties.SetAutomationId(button, testId);
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>A toggle that never changes its own checked state by itself —
    ///     clicking it just notifies <paramref name="onClick"/>.</summary>
    public static ToggleButton Chip(string label, bool selected, string? testId, System.Action onClick)
    {
        // ChipButton calls onClick and then puts IsChecked back, so the chip shows `selected`
        // until the caller sets IsChecked or rebuilds it. Its right and bottom margins space chips
        // laid out in a wrap panel.
        var b = new ChipButton(onClick)
        {
            Content = label,
            IsChecked = selected,
            MinHeight = 40,
            Padding = new Thickness(12, 4),
            Margin = new Thickness(0, 0, 6, 6),
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        if (testId != null) AutomationProperties.SetAutomationId(b, testId);
        AutomationProperties.SetName(b, label);
        return b;
    }

    public static Border Pill(string text, IBrush color, IBrush background, string? testId = null)
    {
        var content = new TextBlock
        {
            Text = text,
            Foreground = color,
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
        };
        var pill = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = background,
            Padding = new Thickness(8, 2),
            Child = content,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Id and name go on the inner TextBlock, not on the Border, so tests locate the text
        // element itself; without a test id neither is set.
        if (testId != null)
        {
            AutomationProperties.SetAutomationId(content, testId);
            AutomationProperties.SetName(content, text);
        }
        return pill;
    }

    public static Border Pill(string text, uint argb, string? testId = null)
    {
        // Text in the full colour over the same colour at 16 % of its alpha; an opaque colour
        // gives a background alpha of round(255 × 0.16) = 41.
        return Pill(text, Argb(argb), Argb(argb, 0.16), testId);
    }

    /// <summary>Clickable list card with a themed surface + border.</summary>
    public static Button CardButton(
        Control content,
        string? testId,
        string name,
        System.Action onClick,
        IBrush? border = null,
        IBrush? background = null,
        double borderWidth = 1)
    {
        var card = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            BorderThickness = new Thickness(borderWidth),
        };
        // An explicit brush wins; otherwise the surface and border are bound to theme resources
        // and follow theme changes.
        if (background != null) card.Background = background;
        else card.Res(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        if (border != null) card.BorderBrush = border;
        else card.Res(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");

        // The outer button is transparent with no padding or border and uses PlainTemplate, so
        // only the card is drawn; the stretch alignments make the card fill the button.
        var button = new Button
        {
            Content = card,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Template = PlainTemplate(),
        };

        if (testId != null) AutomationProperties.SetAutomationId(button, testId);
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => onClick();
        return button;
    }

    private static FuncControlTemplate<Button> PlainTemplate()
    {
        // A template holding nothing but a ContentPresenter bound to the button's content and
        // alignments, dropping the default button chrome. The PART_ContentPresenter name is the
        // one ContentControl looks for, and the transparent background keeps the whole area
        // hit-testable. Each call creates a new template.
        return new FuncControlTemplate<Button>((b, _) =>
        {
            var presenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [!ContentPresenter.ContentProperty] = b[!ContentControl.ContentProperty],
                [!ContentPresenter.HorizontalContentAlignmentProperty]
                    = b[!ContentControl.HorizontalContentAlignmentProperty],
                [!ContentPresenter.VerticalContentAlignmentProperty]
                    = b[!ContentControl.VerticalContentAlignmentProperty],
                Background = Brushes.Transparent,
            };
            return presenter;
        });
    }

    /// <summary>A non-focusable container that carries an automation id — for
    ///     rows and list entries that the client wants to select.</summary>
    public static UserControl Group(string testId, Control content, string? name = null)
    {
        // Not focusable and not a tab stop, so keyboard focus moves past the wrapper to its
        // content.
        var control = new UserControl { Content = content, IsTabStop = false, Focusable = false };
        AutomationProperties.SetAutomationId(control, testId);
        if (name != null) AutomationProperties.SetName(control, name);
        return control;
    }

    // ---------------------------------------------------------------------
    // Layout
    // ---------------------------------------------------------------------

    public static StackPanel Row(params Control[] children)
    {
        // Children are laid out in argument order with no spacing; spacing comes from their own
        // margins.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    public static StackPanel Column(double spacing, params Control[] children)
    {
        var column = new StackPanel();
        foreach (var child in children)
        {
            // Every child but the first gets `spacing` as its top margin, replacing any top margin
            // it had while keeping left, right and bottom. Example: Column(8, a, b, c) leaves a
            // untouched and sets the top of b and c to 8.
            if (column.Children.Count > 0)
                child.Margin = new Thickness(child.Margin.Left, spacing, child.Margin.Right, child.Margin.Bottom);
            column.Children.Add(child);
        }
        return column;
    }

    public static Border Divider()
    {
        // Its look comes from the Garvora.Divider style class; the margin adds 8 units above and
        // below.
        return new Border { Margin = new Thickness(0, 8) }.Styled("Garvora.Divider");
    }

    /// <summary>Two panes side by side; the right one docks, the left one fills.</summary>
    public static DockPanel Split(Control left, Control right)
    {
        var split = new DockPanel { LastChildFill = true };
        // The right pane is added first and docked right; with LastChildFill the pane added last,
        // the left one, takes the remaining space. Adding them the other way round would make the
        // right pane fill instead.
        DockPanel.SetDock(right, Dock.Right);
        split.Children.Add(right);
        split.Children.Add(left);
        return split;
    }

    public static WrapPanel Wrap(params Control[] children)
    {
        var panel = new WrapPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>The identifier the tests use to find controls.</summary>
    public static string Id(string testId)
    {
        return testId;
    }

    /// <summary>Stretches a control over the cell's full width with a bottom
    ///     margin; the content of a content control is centred.</summary>
    public static T Wide<T>(T b, double bottom = 8) where T : Control
    {
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Replaces the whole margin, so any left, top or right margin the control had is reset to
        // zero.
        b.Margin = new Thickness(0, 0, 0, bottom);
        if (b is ContentControl cc) cc.HorizontalContentAlignment = HorizontalAlignment.Center;
        return b;
    }

    /// <summary>An ISO timestamp shown in the device's local time zone. Text that
    ///     does not parse is returned unchanged.</summary>
    public static string IsoDateTime(string iso)
    {
        // Parsing uses the invariant culture, and RoundtripKind keeps the kind a trailing Z or
        // offset marks, so ToLocalTime converts from that zone. The result is day.month.year with
        // a 24-hour time.
        if (!DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var moment))
        {
            // A null input fails TryParse and comes back as an empty string.
            return iso ?? "";
        }
        return moment.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>When a copy was taken: only the time for today, with the date
    ///     for any earlier day.</summary>
    public static string CopyFrom(long atMs)
    {
        // Milliseconds since the Unix epoch are turned into local time and their local date is
        // compared with today's; the year is never shown, and the text is put into the localised
        // SyncCopyFrom phrase.
        var at = DateTimeOffset.FromUnixTimeMilliseconds(atMs).ToLocalTime();
        var format = at.Date == DateTimeOffset.Now.Date ? "HH:mm" : "dd.MM HH:mm";
        return Strings.PosAppStrings.SyncCopyFrom(at.ToString(format, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>An amount formatted in the given currency.</summary>
    public static string Price(double amount, string currency)
    {
        // Delegates to OrderDisplay.FormatPrice, so POS prices format the same way as elsewhere in
        // the order logic.
        return Garvora.Orders.Logic.OrderDisplay.FormatPrice(amount, currency);
    }

    /// <summary>A text field carrying its automation id.</summary>
    public static TextBox Input(
        string testId, string label, string text = "",
        bool digits = false, bool decimalInput = false, int maxLength = 0)
    {
        // The label serves as placeholder, tooltip and accessible name; a maxLength of 0 leaves
        // the length unlimited.
        var box = new TextBox
        {
            Text = text,
            MinHeight = 40,
            Padding = new Thickness(8, 6),
            MaxLength = maxLength,
            PlaceholderText = label,
        };
        if (testId != null) AutomationProperties.SetAutomationId(box, testId);
        AutomationProperties.SetName(box, label);
        ToolTip.SetTip(box, label);

        if (digits || decimalInput)
        {
            // Accepts null and any text made only of characters char.IsDigit accepts, which covers
            // Unicode decimal digits; decimalInput also allows '.' and ',' anywhere and any number
            // of times.
            bool IsOk(string? s) => s == null || s.All(c => char.IsDigit(c) ||
                (decimalInput && (c == '.' || c == ',')));

            // Tunnel routing runs this before the TextBox inserts the typed text, and marking the
            // event handled rejects the whole chunk if any character fails.
            box.AddHandler(InputElement.TextInputEvent, (_, e) =>
            {
                if (!IsOk(e.Text)) e.Handled = true;
            }, RoutingStrategies.Tunnel);

            // Pasting does not raise TextInput, so the check is posted to the dispatcher to run
            // after the pasted text is in place; disallowed characters are then stripped, not
            // rejected. Example: pasting "12a,5" leaves "12,5" with decimalInput and "125" with
            // digits only.
            box.PastingFromClipboard += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (!IsOk(box.Text)) box.Text = new string((box.Text ?? "").Where(c => char.IsDigit(c) ||
                    (decimalInput && (c == '.' || c == ','))).ToArray());
            });
        }
        return box;
    }

    public static StackPanel Labeled(string label, Control field)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4) };
        // The caption sits above the field, and the field's margin is replaced by a 2-unit top
        // gap.
        panel.Children.Add(Caption(label));
        field.Margin = new Thickness(0, 2, 0, 0);
        panel.Children.Add(field);
        return panel;
    }

    // ---------------------------------------------------------------------
    // Banners
    // ---------------------------------------------------------------------

    public static Control Banner(string text, BannerTone tone, string? testId = null)
    {
        // The tone gives the text colour for light themes and the ink for dark ones.
        var (rgb, ink) = tone switch
        {
            BannerTone.Error => (0xb91c1cu, 0xdc2626u),
            BannerTone.Warning => (0x92400eu, 0xd97706u),
            BannerTone.Success => (0x047857u, 0x10b981u),
            _ => (0x1e40afu, 0x2563ebu),
        };

        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }.Styled("Garvora.Text.Body");
        // IsDark is read once when the banner is built, so a later theme change does not recolour
        // it until it is rebuilt.
        label.Foreground = GarvoraTheme.IsDark ? Rgb(ink) : Rgb(rgb);

        // A tinted fill with a soft border in the tone's ink.
        var banner = new Border
        {
            Child = label,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            Background = Rgb(ink, 0.14),
            BorderBrush = Rgb(ink, 0.5),
            BorderThickness = new Thickness(1),
        };
        // With a test id the banner is wrapped in Group, taking its text as accessible name;
        // without one the bare border is returned.
        return testId == null ? banner : Group(testId, banner, text);
    }

    // ---------------------------------------------------------------------
    // Segmented selection
    // ---------------------------------------------------------------------

    public static UserControl Segmented(string testId, string name, IReadOnlyList<(string label, bool selected, System.Action choose)> options)
    {
        // Chips get no test id of their own, so only the strip as a whole carries an automation
        // id; each chip's selected flag is fixed at build time.
        var strip = new WrapPanel();
        foreach (var (label, selected, choose) in options)
            strip.Children.Add(Chip(label, selected, null, choose));

        var group = new UserControl { Content = strip, IsTabStop = false, Focusable = false };
        if (testId != null) AutomationProperties.SetAutomationId(group, testId);
        AutomationProperties.SetName(group, name);
        return group;
    }
}
