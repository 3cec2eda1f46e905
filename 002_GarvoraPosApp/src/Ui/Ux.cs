using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Garvora.Orders.Logic;
using Garvora.Pos.App.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Ui;

/// <summary>
///     Builder helpers that style controls by theme-resource keys
///     (<see cref="PosStyleExtensions.Pos{T}(T,string)" />, <see cref="Res{T}(T,AvaloniaProperty,string)" />) and
///     that stamp interactive controls with an <see cref="AutomationProperties.AutomationId" /> and an
///     accessible name. Every factory accepts an optional <c>testId</c>.
/// </summary>
public static partial class Ux
{
    /// <summary>The minimum touch-target size.</summary>
    public const double Touch = 48;

    /// <summary>
    ///     Screens rebuild by taking their fields out and placing them again. A text field that loses the
    ///     focus only because it left the window takes it back, with its caret, as soon as it is placed again
    ///     in the same turn, so the next key still lands in it, and its sheet stays where it was scrolled.
    /// </summary>
    static Ux() => InputElement.LostFocusEvent.AddClassHandler<TextBox>((box, _) =>
    {
        if (TopLevel.GetTopLevel(box) is not null) return;
        var caret = box.CaretIndex;
        void Back(object? s, VisualTreeAttachmentEventArgs e)
        {
            box.AttachedToVisualTree -= Back;
            // Focus scrolls the field into view, but one placed again is not laid out yet: its sheet
            // would jump towards the top, so the sheet keeps its place.
            var viewer = box.FindAncestorOfType<ScrollViewer>();
            var at = viewer?.Offset ?? default;
            box.Focus();
            box.CaretIndex = caret;
            if (viewer is not null) viewer.Offset = at;
        }
        box.AttachedToVisualTree += Back;
        // A field that stays out (its sheet closed) takes no focus when it comes back later.
        Dispatcher.UIThread.Post(() => box.AttachedToVisualTree -= Back, DispatcherPriority.Background);
    });

    /// <summary>
    ///     Maps a text style name to its style class, an optional font-weight key, an optional
    ///     foreground key and an optional margin. Unknown names are used as the style class itself.
    /// </summary>
    private static (string Key, string? Weight, string? Foreground, Thickness? Margin) TextStyle(string style)
    {
        // Unknown names fall through to the last arm. SheetTitle passes "Pos.Text.Title", which is
        // used directly as the class, with no weight, foreground or margin.
        return style switch
        {
            "Garvora.Text.Headline" => ("Pos.Text.Title", null, null, null),
            "Garvora.Text.Title" => ("Pos.Text.Body", "Pos.Weight.Bold", null, null),
            "Garvora.Text.Body" => ("Pos.Text.Body", null, null, null),
            "Garvora.Text.Muted" => ("Pos.Text.Body", null, "Pos.TextSecondary", null),
            "Garvora.Text.Caption" => ("Pos.Text.Caption", null, null, null),
            "Garvora.Text.Section" => ("Pos.Text.Label", "Pos.Weight.Bold", null, new Thickness(0, 12, 0, 6)),
            _ => (style, null, null, null)
        };
    }

    /// <summary>An ARGB color (<c>0xFF_RRGGBB</c>) as a solid brush, optionally faded.</summary>
    public static IBrush Argb(uint argb, double alpha = 1) => new ImmutableSolidColorBrush(
        Color.FromArgb((byte)Math.Round((argb >> 24 & 0xFF) * alpha),
            (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));

    /// <summary>
    /// The alpha byte is forced to 0xFF before fading. For example, Rgb(0x336699, 0.5) gives an
    /// alpha of Math.Round(127.5) = 128.
    /// </summary>
    public static IBrush Rgb(uint rgb, double alpha = 1) => Argb(0xFF000000u | rgb, alpha);

    /// <summary>Binds <paramref name="property" /> to a shared resource key.</summary>
    public static T Res<T>(this T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        target.Bind(property, new DynamicResourceExtension(key));
        return target;
    }

    /// <summary>Sets a few properties on a control in place and hands it on.</summary>
    public static T With<T>(this T control, Action<T> set) where T : Control
    {
        set(control);
        return control;
    }

    /// <summary>Adds a style class once.</summary>
    public static T Styled<T>(this T control, string styleKey) where T : StyledElement
    {
        // Adding an existing class again would duplicate it in Classes, so this guard keeps it to
        // one entry.
        if (!control.Classes.Contains(styleKey)) control.Classes.Add(styleKey);
        return control;
    }

    public static TextBlock Text(string text, string style = "Garvora.Text.Body", IBrush? color = null,
        bool bold = false, bool wrap = true, bool medium = false, bool semibold = false, bool italic = false,
        bool muted = false, bool emphasize = false, bool selectable = false, bool semantic = false,
        bool body = false, string? classes = null, string? role = null, bool emphasized = false, bool strong = false)
    {
        // classes and role name the style as the style argument does; body asks for the body style.
        style = classes ?? role ?? (body ? "Garvora.Text.Body" : style);
        var block = selectable ? new SelectableTextBlock() : new TextBlock();
        block.Text = text;
        block.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        block.TextTrimming = TextTrimming.CharacterEllipsis;
        if (medium) block.FontWeight = FontWeight.Medium;
        if (semibold) block.FontWeight = FontWeight.SemiBold;
        if (italic) block.FontStyle = FontStyle.Italic;
        if (muted) block.Res(TextBlock.ForegroundProperty, "Pos.TextSecondary");
        // A semantic line (an error, a status) is read out when it changes.
        if (semantic) AutomationProperties.SetLiveSetting(block, AutomationLiveSetting.Polite);
        bold |= emphasize || emphasized || strong;
        var (key, weight, foreground, margin) = TextStyle(style);
        block.Styled(key);
        // The caller's color and bold flag are applied after the style's keys, so they are the
        // last values set.
        if (weight is not null) block.Res(TextBlock.FontWeightProperty, weight);
        if (foreground is not null) block.Res(TextBlock.ForegroundProperty, foreground);
        if (margin is { } m) block.Margin = m;
        if (color is not null) block.Foreground = color;
        if (bold) block.Res(TextBlock.FontWeightProperty, "Pos.Weight.Bold");
        return block;
    }

    /// <summary>Page and dialog titles.</summary>
    public static TextBlock Title(string text) => Text(text, "Garvora.Text.Title");

    /// <summary>Modal sheet titles.</summary>
    public static TextBlock SheetTitle(string text) => Text(text, "Pos.Text.Title");

    public static TextBlock Muted(string text) => Text(text, "Garvora.Text.Muted");

    public static TextBlock Caption(string text) => Text(text, "Garvora.Text.Caption");

    public static TextBlock Section(string text) => Text(text, "Garvora.Text.Section");

    /// <summary>The style key for a button <paramref name="kind" />.</summary>
    public static string RoleStyle(ButtonKind kind) => kind switch
    {
        ButtonKind.Primary or ButtonKind.Critical or ButtonKind.Accent or ButtonKind.Confirm
            or ButtonKind.Success or ButtonKind.Active => "Pos.Button.Primary",
        ButtonKind.Danger => "Pos.Button.Danger",
        ButtonKind.DangerSolid => "Pos.Button.DangerSolid",
        ButtonKind.Tonal or ButtonKind.HeroTonal or ButtonKind.Chip => "Pos.Button.Tonal",
        ButtonKind.Quiet or ButtonKind.Ghost or ButtonKind.Subtle => "Pos.Button.Quiet",
        _ => "Pos.Button.Secondary"
    };

    public static Button Button(string label, string? testId = null, Action? onClick = null,
        ButtonKind kind = ButtonKind.Normal, bool enabled = true, ButtonKind? tone = null, string? id = null,
        Action? act = null, Action? onTap = null, bool wide = false, bool grow = false, bool stretch = false,
        bool fill = false, bool width = false, bool outline = false, bool textIcon = false, bool screenReaderName = false,
        Action? onActivated = null, bool safeAction = false)
    {
        // tone, id, act and onTap are other names for kind, testId and onClick.
        kind = tone ?? kind;
        testId ??= id;
        var click = onClick ?? act ?? onTap ?? onActivated;
        // safeAction: a failing handler is logged, not thrown into the UI loop.
        if (safeAction && click is { } inner)
            click = () => { try { inner(); } catch (Exception e) { System.Diagnostics.Trace.TraceError(e.ToString()); } };
        var button = new Button { Content = label, IsEnabled = enabled }.Pos(RoleStyle(kind));
        if (wide || grow || stretch || fill)
        {
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = textIcon ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        }
        if (fill) button.VerticalAlignment = VerticalAlignment.Stretch;
        // width: a square touch target, as the ± steppers use.
        if (width) button.MinWidth = Touch;
        if (textIcon) button.HorizontalContentAlignment = HorizontalAlignment.Left;
        if (outline)
        {
            // Outlined: the role's colour on the frame and the text, the fill left to the surface.
            var ink = RoleStyle(kind) switch
            {
                "Pos.Button.Primary" => ("Pos.Accent", "Pos.AccentText"),
                "Pos.Button.Danger" or "Pos.Button.DangerSolid" => ("Pos.Danger", "Pos.DangerText"),
                _ => ("Pos.BorderStrong", "Pos.TextPrimary"),
            };
            button.Res(TemplatedControl.BackgroundProperty, "Pos.BgSurface");
            button.Res(TemplatedControl.BorderBrushProperty, ink.Item1);
            button.Res(TemplatedControl.ForegroundProperty, ink.Item2);
            button.BorderThickness = new Thickness(1);
        }
        // Critical shares the Primary style class but not these size, font and radius bindings.
        if (kind == ButtonKind.Primary)
        {
            // Primary buttons get the tallest target, the body font size and a medium corner radius.
            button.Res(Layoutable.MinHeightProperty, "Pos.Size.Target");
            button.Res(TemplatedControl.FontSizeProperty, "Pos.FontSize.Body");
            button.Res(TemplatedControl.CornerRadiusProperty, "Pos.RadiusMd");
        }
        if (testId is not null) AutomationProperties.SetAutomationId(button, testId);
        // screenReaderName: the arrows that show the state are left out of the spoken name.
        AutomationProperties.SetName(button, screenReaderName ? label.TrimEnd(' ', '▴', '▾') : label);
        if (click is not null) button.Click += (_, _) => click();
        return button;
    }

    public static Button IconButton(string glyph, string name, string? testId = null, Action? onClick = null,
        Action? onTap = null)
    {
        var click = onClick ?? onTap;
        var icon = new GarvoraIcon { Glyph = PosGlyphs.FromSegoe(glyph) };
        // A font size bound to the token; the target size is MinWidth/Height below.
        icon.Res(TextBlock.FontSizeProperty, "Pos.Size.Icon");
        // With zero padding, the minimum width and height bound below fix the target size around
        // the glyph.
        var button = new Button { Content = icon, Padding = new Thickness(0) };
        // The button shows no text, so its name doubles as the tooltip.
        ToolTip.SetTip(button, name);
        button.Pos("Pos.Button.Quiet");
        button.Res(Layoutable.MinWidthProperty, "Pos.Size.Target");
        button.Res(Layoutable.MinHeightProperty, "Pos.Size.Target");
        button.Res(TemplatedControl.ForegroundProperty, "Pos.TextSecondary");
        if (testId is not null) AutomationProperties.SetAutomationId(button, testId);
        AutomationProperties.SetName(button, name);
        if (click is not null) button.Click += (_, _) => click();
        return button;
    }

    /// <summary>String chip labels are the common case; <see cref="Chip(object,string,bool,string?,Action)" /> takes any content.</summary>
    public static ToggleButton Chip(string label, bool selected, string? testId = null, Action? onClick = null,
        Action? onTap = null) =>
        Chip(label, label, selected, testId, onClick ?? onTap ?? (() => { }));

    /// <summary>
    ///     One chip primitive for filters, shortcuts and settings pickers, built on <see cref="ChipButton" />.
    /// </summary>
    public static ToggleButton Chip(object content, string name, bool selected,
        string? testId, Action onClick)
    {
        // The right and bottom margins space chips apart when they wrap.
        var chip = new ChipButton(onClick) { Content = content, IsChecked = selected, Margin = new Thickness(0, 0, 6, 6) }.Pos("Pos.Chip");
        if (testId is not null) AutomationProperties.SetAutomationId(chip, testId);
        AutomationProperties.SetName(chip, name);
        return chip;
    }

    /// <summary>
    ///     Full-width action row in a list sheet, built on <see cref="ChipButton" />.
    /// </summary>
    public static ToggleButton ListItem(string label, string? testId, Action onClick, bool selected = false)
    {
        var item = new ChipButton(onClick)
        {
            Content = label,
            IsChecked = selected,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        item.Pos("Pos.ListItem");
        if (testId is not null) AutomationProperties.SetAutomationId(item, testId);
        AutomationProperties.SetName(item, label);
        return item;
    }

    public static Border Pill(string text, IBrush color, IBrush background, string? testId = null)
    {
        var word = new TextBlock { Text = text, Foreground = color };
        word.Res(TextBlock.FontSizeProperty, "Pos.FontSize.Caption");
        word.Res(TextBlock.FontWeightProperty, "Pos.Weight.Bold");
        word.Res(TextBlock.FontFamilyProperty, "Pos.Font.Ui");
        var pill = new Border { Background = background, Child = word, VerticalAlignment = VerticalAlignment.Center };
        pill.Res(Border.CornerRadiusProperty, "Pos.Radius.Badge");
        pill.Res(Decorator.PaddingProperty, "Pos.Padding.Badge");
        if (testId is not null)
        {
            // The id and name go on the inner text, not the border. Without a testId the pill gets
            // no automation name.
            AutomationProperties.SetAutomationId(word, testId);
            AutomationProperties.SetName(word, text);
        }

        return pill;
    }

    /// <summary>
    /// The wash is the same color at 16% of its alpha. For an opaque color that is Math.Round(255 ×
    /// 0.16) = 41.
    /// </summary>
    public static Border Pill(string text, uint argb, string? testId = null) =>
        Pill(text, Argb(argb), Argb(argb, 0.16), testId);

    /// <summary>
    ///     A status pill in a semantic tone: text and background come from the tone's resource keys.
    /// </summary>
    public static Border Pill(string text, BannerTone tone, string? testId = null)
    {
        var (textKey, washKey) = ToneKeys(tone);
        // Transparent brushes are placeholders that the tone's resource bindings replace. The cast
        // holds because Pill always sets a TextBlock as Child.
        var pill = Pill(text, Brushes.Transparent, Brushes.Transparent, testId);
        pill.Res(Border.BackgroundProperty, washKey);
        ((TextBlock)pill.Child!).Res(TextBlock.ForegroundProperty, textKey);
        return pill;
    }

    /// <summary>The text/wash resource key pair of one tone.</summary>
    private static (string TextKey, string WashKey) ToneKeys(BannerTone tone) => tone switch
    {
        BannerTone.Error => ("Pos.DangerText", "Pos.DangerSoft"),
        BannerTone.Warning => ("Pos.WarningText", "Pos.WarningSoft"),
        BannerTone.Success => ("Pos.SuccessText", "Pos.SuccessSoft"),
        _ => ("Pos.InfoText", "Pos.InfoSoft")
    };

    /// <summary>
    ///     A card button hosting rich content (guides, setting tiles), with optional custom border and background.
    /// </summary>
    public static Button CardButton(Control content, string? testId, string name, Action onClick,
        IBrush? border = null, IBrush? background = null, double borderWidth = 1, double? minHeight = null)
    {
        var card = new Button
        {
            Content = content,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        }.Pos("Pos.Button.Secondary");
        card.Res(TemplatedControl.PaddingProperty, "Pos.Padding.Tile");
        card.Res(TemplatedControl.FontWeightProperty, "Pos.Weight.Regular");
        card.Res(TemplatedControl.CornerRadiusProperty, "Pos.RadiusLg");
        // Local zero minimums take precedence over the button style's minimum size, so a card can
        // be as small as its content.
        card.MinHeight = minHeight ?? 0;
        card.MinWidth = 0;
        // The thickness is only set when it differs from 1, so the default keeps the style's
        // thickness.
        if (borderWidth != 1) card.BorderThickness = new Thickness(borderWidth);
        if (border is not null) card.BorderBrush = border;
        if (background is not null) card.Background = background;
        // The custom brushes are also pushed onto the template's chrome border.
        KeepChrome(card, background, border);
        if (testId is not null) AutomationProperties.SetAutomationId(card, testId);
        AutomationProperties.SetName(card, name);
        card.Click += (_, _) => onClick();
        return card;
    }

    /// <summary>
    ///     Re-applies a caller's custom brushes to the template's "PosChrome" border each time
    ///     the template is applied.
    /// </summary>
    public static void KeepChrome(TemplatedControl control, IBrush? background, IBrush? border)
    {
        // With no custom brushes there is nothing to reapply, so no handler is attached.
        if (background is null && border is null) return;
        // Each call adds one more handler, and the handler captures these brushes. The brushes are
        // written onto the template border, which is rebuilt whenever the template is reapplied.
        control.TemplateApplied += (_, e) =>
        {
            // A template without a "PosChrome" border is left as the style draws it.
            if (e.NameScope.Find<Border>("PosChrome") is not { } chrome) return;
            if (background is not null) chrome.Background = background;
            if (border is not null) chrome.BorderBrush = border;
        };
    }

    /// <summary>
    ///     Exchanges this control's style role for another: every other known style class is
    ///     removed before <paramref name="styleKey" /> is applied.
    /// </summary>
    public static T Role<T>(this T control, string styleKey) where T : StyledElement
    {
        // Only classes listed in PosThemeResources.Styles.All are removed. Other classes, such as
        // the hold class, stay.
        foreach (var key in PosThemeResources.Styles.All)
            if (key != styleKey) control.Classes.Remove(key);
        return control.Pos(styleKey);
    }

    private const string HoldClass = "Pos.App.Hold";

    /// <summary>
    ///     Adds local styles for the :pointerover and :pressed states: the control's foreground, and
    ///     the background/border of the template's "PosChrome" border. String values are bound as
    ///     resource keys. <paramref name="noEffect" /> also clears the chrome's box shadow in those states.
    /// </summary>
    public static T HoldStates<T>(this T control, object? background = null, object? foreground = null,
        object? border = null, bool noEffect = false) where T : TemplatedControl
    {
        // The extra class limits these selectors to controls that opted in. The styles sit in the
        // control's own Styles collection, so they apply only to this control and its template.
        control.Classes.Add(HoldClass);
        var type = control.GetType();
        // Hover and pressed get the same setters.
        foreach (var state in new[] { ":pointerover", ":pressed" })
        {
            if (foreground is not null)
                control.Styles.Add(new Style(x => x.Is(type).Class(HoldClass).Class(state))
                {
                    Setters = { new Setter(TemplatedControl.ForegroundProperty, SetterValue<T>(foreground)) }
                });
            var chrome = new Style(x => x.Is(type).Class(HoldClass).Class(state).Template().OfType<Border>()
                .Name("PosChrome"));
            if (background is not null) chrome.Setters.Add(new Setter(Border.BackgroundProperty, SetterValue<T>(background)));
            if (border is not null) chrome.Setters.Add(new Setter(Border.BorderBrushProperty, SetterValue<T>(border)));
            // default(BoxShadows) is the empty shadow list, so no shadow is drawn in these states.
            if (noEffect) chrome.Setters.Add(new Setter(Border.BoxShadowProperty, default(BoxShadows)));
            // A chrome style with no setters is not added.
            if (chrome.Setters.Count > 0) control.Styles.Add(chrome);
        }

        return control;
    }

    /// <summary>
    ///     Wraps content in a non-focusable container that carries an automation ID and an optional
    ///     accessible name.
    /// </summary>
    public static UserControl Group(string testId, Control content, string? name = null)
    {
        // Not focusable and not a tab stop, so keyboard navigation passes through to the content.
        Detach(content);
        var group = new UserControl { Content = content, IsTabStop = false, Focusable = false };
        AutomationProperties.SetAutomationId(group, testId);
        if (name is not null) AutomationProperties.SetName(group, name);
        return group;
    }

    /// <summary>A group that assistive technology reads as <paramref name="role"/>.</summary>
    public static UserControl Group(string testId, Control content, AccessibilityRole role, string? name = null)
    {
        var group = Group(testId, content, name);
        AutomationProperties.SetControlTypeOverride(group, role switch
        {
            AccessibilityRole.ListItem => Avalonia.Automation.Peers.AutomationControlType.ListItem,
            _ => Avalonia.Automation.Peers.AutomationControlType.Text,
        });
        return group;
    }

    public static StackPanel Row(params Control[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    public static StackPanel Row(double spacing, params Control[] children)
    {
        var row = Row(children);
        row.Spacing = spacing;
        return row;
    }

    public static StackPanel Column(double spacing = 0, params Control[] children)
    {
        var column = new StackPanel();
        foreach (var child in children)
        {
            // Spacing goes only between children. The first child keeps its own top margin, and
            // each later child's top margin is replaced while its other sides are kept. For
            // example, spacing 8 with three children gives tops of unchanged, 8 and 8.
            if (column.Children.Count > 0)
                child.Margin = new Thickness(child.Margin.Left, spacing, child.Margin.Right, child.Margin.Bottom);
            column.Children.Add(child);
        }

        return column;
    }

    /// <summary>A divider line with vertical spacing.</summary>
    public static Border Divider()
    {
        var divider = new Border { Margin = new Thickness(0, 8, 0, 8) };
        return divider.Pos("Pos.Divider.Line");
    }

    public static DockPanel Split(Control left, Control right)
    {
        // The right control is added first and docked right, so the left control, added last,
        // fills the remaining width because LastChildFill is set. Swapping the two Add calls would
        // stretch the wrong side.
        var split = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(right, Dock.Right);
        split.Children.Add(right);
        split.Children.Add(left);
        return split;
    }

    public static WrapPanel Wrap(params Control[] children)
    {
        var wrap = new WrapPanel();
        foreach (var child in children) wrap.Children.Add(child);
        return wrap;
    }

    public static string Id(string testId) => testId;

    /// <summary>Full-width actions: stretched, with a bottom margin (8 px by default).</summary>
    public static T Wide<T>(T button, double bottom = 8, double? marginBottom = null) where T : Control
    {
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        // All four margins are replaced, so any earlier side margins are lost.
        button.Margin = new Thickness(0, 0, 0, marginBottom ?? bottom);
        if (button is ContentControl content) content.HorizontalContentAlignment = HorizontalAlignment.Center;
        return button;
    }

    /// <summary>
    ///     An ISO timestamp rendered in the local zone as "dd.MM.yyyy HH:mm"; unparseable input is
    ///     returned as is, null renders empty.
    /// </summary>
    public static string IsoDateTime(string iso)
    {
        // Invariant culture fixes the digits and separators. The shown time depends on the
        // machine's local zone. A null or unparseable input fails TryParse, and null then renders
        // as "".
        return DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : iso ?? "";
    }

    /// <summary>
    ///     An epoch-millisecond timestamp as the sync copy stamp: "HH:mm" for today,
    ///     "dd.MM HH:mm" otherwise.
    /// </summary>
    public static string CopyFrom(long atMs)
    {
        var when = DateTimeOffset.FromUnixTimeMilliseconds(atMs).ToLocalTime();
        // "Today" is the machine's current local date. Other days show no year, so the same day in
        // another year prints the same way.
        var format = when.Date == DateTimeOffset.Now.Date ? "HH:mm" : "dd.MM HH:mm";
        return PosAppStrings.SyncCopyFrom(when.ToString(format, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>A price rendered with the currency.</summary>
    public static string Price(double amount, string currency) =>
        OrderDisplay.FormatPrice(amount, currency);

    /// <summary>
    ///     A labeled text field. <paramref name="digits"/> or <paramref name="decimalInput"/> keep only
    ///     digits (plus '.' and ',' for decimals); typed text and pasted text are filtered.
    /// </summary>
    public static TextBox Input(string? testId, string label, string text = "",
        bool digits = false, bool decimalInput = false, int maxLength = 0, bool numeric = false,
        bool allowDecimal = false, bool isPassword = false, bool multiline = false, bool mono = false, double? px = null)
    {
        // numeric (an amount or a price) and allowDecimal are other names for decimalInput; whole numbers take digits.
        decimalInput |= numeric || allowDecimal;
        // A MaxLength of 0 puts no limit on length.
        var field = new TextBox { Text = text, MaxLength = maxLength, PlaceholderText = label };
        field.Pos("Pos.TextBox");
        if (isPassword) field.PasswordChar = '•';
        if (multiline)
        {
            field.AcceptsReturn = true;
            field.TextWrapping = TextWrapping.Wrap;
        }
        if (mono) field.Res(TemplatedControl.FontFamilyProperty, "Pos.Font.Numeric");
        if (px is { } pad) field.Padding = new Thickness(pad, field.Padding.Top, pad, field.Padding.Bottom);
        if (testId is not null) AutomationProperties.SetAutomationId(field, testId);
        AutomationProperties.SetName(field, label);
        ToolTip.SetTip(field, label);
        if (digits || decimalInput)
        {
            PosNumericField.Set(field, decimalInput);
            // Keystrokes outside the accepted characters are dropped before they reach the TextBox.
            var accepts = new Func<string?, bool>(s => s is null || s.All(DigitOk));
            // Tunnel routing runs this handler before the TextBox inserts the typed text, so
            // marking the event handled drops the keystroke.
            field.AddHandler(InputElement.TextInputEvent,
                (_, e) => { if (!accepts(e.Text)) e.Handled = true; }, RoutingStrategies.Tunnel);
            // Posted to the dispatcher so the check runs after the paste has landed in Text. The
            // whole text is filtered, not just the pasted part, and a result that is already valid
            // is left untouched.
            field.PastingFromClipboard += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (!accepts(field.Text))
                    field.Text = new string((field.Text ?? "").Where(DigitOk).ToArray());
            });

            // char.IsDigit also accepts non-ASCII Unicode digits. With decimals on, any number of
            // '.' and ',' characters pass, so "1.2,3" is kept.
            bool DigitOk(char c) => char.IsDigit(c) || (decimalInput && c is '.' or ',');
        }

        return field;
    }

    /// <summary>A control is in one parent at a time: a rebuild that places it again takes it out of the old one.</summary>
    public static T Detach<T>(T control) where T : Control
    {
        switch (control.Parent)
        {
            case Panel panel: panel.Children.Remove(control); break;
            case ContentControl host: host.Content = null; break;
            case Decorator frame: frame.Child = null; break;
        }
        return control;
    }

    /// <summary>A caption above the control it labels.</summary>
    public static StackPanel Labeled(string label, Control field)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        panel.Children.Add(Caption(label));
        // The field's margin is overwritten so the caption sits 2 px above it.
        Detach(field);
        field.Margin = new Thickness(0, 2, 0, 0);
        panel.Children.Add(field);
        return panel;
    }

    /// <summary>A message banner in one of the Error/Warning/Success/Info tones.</summary>
    public static Control Banner(string text, BannerTone tone, string? testId = null, string? id = null)
    {
        testId ??= id;
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        var block = new Border { Child = label };
        var toneKey = tone switch
        {
            BannerTone.Error => "Pos.Banner.Danger",
            BannerTone.Warning => "Pos.Banner.Warning",
            BannerTone.Success => "Pos.Banner.Success",
            _ => "Pos.Banner.Info"
        };
        block.Pos(toneKey);
        // Only with a testId is the banner wrapped in a group named by its text. Otherwise the
        // bare border has no automation id or name.
        return testId is null ? block : Group(testId, block, text);
    }

    /// <summary>
    ///     One row of mutually exclusive choices as chips, inside a non-focusable named container.
    /// </summary>
    public static UserControl Segmented(string testId, string name,
        params IReadOnlyList<(string Label, bool Selected, Action OnClick)> options)
    {
        var row = new WrapPanel();
        foreach (var (label, selected, onClick) in options)
            row.Children.Add(Chip(label, selected, null, onClick));

        var group = new UserControl { Content = row, IsTabStop = false, Focusable = false };
        if (testId is not null) AutomationProperties.SetAutomationId(group, testId);
        AutomationProperties.SetName(group, name);
        return group;
    }

    /// <summary>Stamps <paramref name="control"/> with a test id and hands it back.</summary>
    public static T Id<T>(T control, string testId) where T : Control
    {
        AutomationProperties.SetAutomationId(control, testId);
        return control;
    }

    /// <summary>An action button with an optional glyph before its label.</summary>
    public static Button Action(string label, string? glyph, Action onClick, string? testId)
    {
        var button = Button(glyph is null ? label : glyph + " " + label, testId, onClick);
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>Separates lines joined into one text block.</summary>
    public const string LineSep = "\n";

    /// <summary>A grid of the given columns; the largest gap becomes the column spacing.</summary>
    public static Grid Grid(params (ColumnDefinition Column, double Gap)[] columns)
    {
        var grid = new Grid { ColumnSpacing = columns.Length == 0 ? 0 : columns.Max(c => c.Gap) };
        foreach (var (column, _) in columns) grid.ColumnDefinitions.Add(column);
        return grid;
    }

    /// <summary>
    /// One choice among <paramref name="values"/> as chips; each chip's test id is
    /// <paramref name="idKey"/> plus "-" and its value.
    /// </summary>
    public static UserControl Pills<T>(IEnumerable<T> values, Action<T> pick, Func<T, string> label, T selected,
        string idKey, string group)
    {
        var row = new WrapPanel();
        foreach (var value in values)
        {
            var v = value;
            row.Children.Add(Chip(label(v), EqualityComparer<T>.Default.Equals(v, selected), idKey + "-" + v, () => pick(v)));
        }
        return Group(group, row);
    }

    /// <summary>What a segmented toggle's group announces besides its options.</summary>
    public enum BadgeValue
    {
        /// <summary>The current option's label.</summary>
        Label = 0,
    }

    /// <summary>
    /// One code among <paramref name="options"/> as chips; a tap sets it. Each chip's test id is
    /// <paramref name="testId"/> plus "-" and its code.
    /// </summary>
    public static UserControl SegmentedToggle(string testId, string current,
        IEnumerable<(string Code, string Label)> options, Func<string?> get, Action<string> set, BadgeValue badge)
    {
        var row = new WrapPanel();
        var selected = get();
        foreach (var (code, label) in options)
            row.Children.Add(Chip(label, code == selected, testId + "-" + code, () => set(code)));
        return Group(testId, row, badge == BadgeValue.Label && current.Length > 0 ? current : null);
    }

    /// <summary>A form label over a field.</summary>
    public static TextBlock Label(string text) => Text(text, "Pos.Text.Label");

    /// <summary>A masked field for a PIN or a password.</summary>
    public static TextBox Password(string label) => Input(null, label, isPassword: true);

    public static void SetWidth(Control control, double width) => control.Width = width;

    /// <summary>Gives a text block the classes, weight and colour of a text style.</summary>
    public static void SetToken(Control control, string style)
    {
        if (control is not TextBlock block) return;
        var (key, weight, foreground, _) = TextStyle(style);
        block.Role(key);
        if (weight is not null) block.Res(TextBlock.FontWeightProperty, weight);
        if (foreground is not null) block.Res(TextBlock.ForegroundProperty, foreground);
    }

    /// <summary>A surface card around <paramref name="content"/>.</summary>
    public static Border Card(Control content) =>
        new Border { Child = content, Padding = new Thickness(12) }.Pos("Pos.Surface");

    /// <summary>A list row card; the selected one is framed in the accent.</summary>
    public static Border ListCard(bool selected)
    {
        var card = new Border { Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 6) }.Pos("Pos.Surface");
        if (selected)
        {
            card.Res(Border.BorderBrushProperty, "Pos.Accent");
            card.BorderThickness = new Thickness(2);
        }
        return card;
    }

    /// <summary>Action buttons side by side, wrapping when the row is full.</summary>
    public static WrapPanel Actions(params Control[] buttons)
    {
        foreach (var b in buttons) b.Margin = new Thickness(0, 0, 8, 8);
        return Wrap(buttons);
    }

    /// <summary>A row of chips from their specs.</summary>
    public static WrapPanel Chips(IEnumerable<ChipSpec> chips) =>
        Wrap(chips.Select(c => (Control)Chip(c.Label, c.Selected, c.TestId, c.OnClick)).ToArray());

    /// <summary>
    /// A typed number: spaces dropped, ',' read as the decimal point. Null when it is no number.
    /// </summary>
    public static double? Parse(string? text)
    {
        var t = (text ?? "").Replace(" ", "").Replace("\u00A0", "").Replace(',', '.');
        return double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v : null;
    }

    public static CheckBox Check(string? testId, string label, bool isChecked)
    {
        var box = new CheckBox { Content = label, IsChecked = isChecked };
        if (testId is not null) AutomationProperties.SetAutomationId(box, testId);
        AutomationProperties.SetName(box, label);
        return box;
    }

    /// <summary>A check box that runs <paramref name="onToggle"/> on every change by the user.</summary>
    public static CheckBox CheckBox(string label, bool? isChecked, string? testId, Action onToggle)
    {
        var box = Check(testId, label, isChecked == true);
        box.IsCheckedChanged += (_, _) => onToggle();
        return box;
    }

    /// <summary>An amount or money note in the numeric face.</summary>
    public static TextBlock MoneyText(string text, string? testId)
    {
        var block = Text(text, "Pos.Text.Price");
        if (testId is not null) AutomationProperties.SetAutomationId(block, testId);
        return block;
    }

    /// <summary>Controls in one row, centred on the line.</summary>
    public static StackPanel StatusRow(params Control[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var item in items)
        {
            item.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(item);
        }
        return row;
    }

    /// <summary>A running progress line with its text, shown only while busy.</summary>
    public static Control Status(string text, bool busy)
    {
        var bar = new ProgressBar { IsIndeterminate = true, Width = 48 };
        var row = StatusRow(bar, Caption(text));
        row.IsVisible = busy;
        return row;
    }

    /// <summary>The − step of a quantity stepper.</summary>
    public static Button Step(bool busy, Action onClick) => Button("−", null, onClick, enabled: !busy, width: true);

    /// <summary>The + step of a quantity stepper.</summary>
    public static Button StepPlus(bool busy, Action onClick) => Button("+", null, onClick, enabled: !busy, width: true);

    /// <summary>Enter in the field presses the dialog's primary button.</summary>
    public static void FieldInForm(GarvoraDialog dialog, TextBox field) =>
        field.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && dialog.TryPressPrimary()) e.Handled = true;
        };

    /// <summary>
    /// Enter in a number field first tidies the number (handled); an Enter on a tidy number goes on
    /// to the form, so the second Enter confirms.
    /// </summary>
    public static void CommitNumberField(TextBox field) =>
        field.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter || Parse(field.Text) is not { } v) return;
            var tidy = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (tidy == field.Text) return;
            field.Text = tidy;
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

    /// <summary>Closes a picker list open under the focus inside <paramref name="host"/>; false when none was open.</summary>
    public static bool TryCloseOpenFocusedPicker(Control host)
    {
        var focused = TopLevel.GetTopLevel(host)?.FocusManager?.GetFocusedElement() as Visual;
        var combo = focused as ComboBox ?? focused?.FindAncestorOfType<ComboBox>();
        if (combo is not { IsDropDownOpen: true } || !host.IsVisualAncestorOf(combo)) return false;
        combo.IsDropDownOpen = false;
        return true;
    }

    /// <summary>
    ///     A style setter value: strings are treated as resource keys and become dynamic resource
    ///     bindings; any other value is used as is.
    /// </summary>
    internal static object? SetterValue<T>(object? v) where T : TemplatedControl =>
        v is string key ? new DynamicResourceExtension(key) : v;
}

/// <summary>One chip of <see cref="Ux.Chips"/>: its label, whether it is picked, its test id and what a tap does.</summary>
public sealed record ChipSpec(string Label, bool Selected, string? TestId, Action OnClick);
