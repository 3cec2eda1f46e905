/*
 * Turns four tables of role data into one Avalonia Styles collection: button and toggle roles,
 * text roles, banner tones, and a fixed set of surface classes with hand-written selectors. Each
 * table row is keyed by a style class and sets colours, sizes and fonts as dynamic resource
 * references, so the looks follow whatever the resource dictionaries hold at the time. Every
 * button role gets a code-built template whose outer Border is named "PosChrome". The hover and
 * pressed styles reach into the template by that name, so they only take effect while this
 * template is in place. All is built from the same tables, so a class missing from them is neither
 * styled nor listed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace Garvora.UI.Theme;

public static partial class PosThemeResources
{
    /// <summary>
    /// The style classes of the till (Pos.Button.Primary, Pos.Chip, Pos.Text.Body…) and the styles
    /// that draw them from the theme resources. Buttons and chips get a template whose chrome is a
    /// Border named "PosChrome", so callers can repaint it per state.
    /// </summary>
    public static class Styles
    {
        /// <summary>
        /// Each row gives the class, then resource keys for background, foreground and border. A
        /// null border gives a transparent brush with thickness 0. A Border key gives thickness 1.
        /// The Garvora.Style.* rows repeat the values of their Pos.Button.* counterparts under a
        /// second class name.
        /// </summary>
        private static readonly (string Class, string Bg, string Fg, string? Border)[] ButtonRoles =
        [
            ("Pos.Button.Secondary", "Pos.BgSurface", "Pos.TextPrimary", "Pos.Border"),
            ("Pos.Button.Primary", "Pos.Accent", "Pos.OnAccent", null),
            ("Garvora.Style.PrimaryButton", "Pos.Accent", "Pos.OnAccent", null),
            ("Pos.Button.Danger", "Pos.DangerSoft", "Pos.DangerText", "Pos.Danger"),
            ("Garvora.Style.DangerButton", "Pos.DangerSoft", "Pos.DangerText", "Pos.Danger"),
            ("Pos.Button.DangerSolid", "Pos.Danger", "Pos.OnDanger", null),
            ("Pos.Button.Tonal", "Pos.AccentSoft", "Pos.AccentText", null),
            ("Pos.Button.Quiet", "Transparent", "Pos.TextPrimary", null),
            ("Garvora.Style.IconButton", "Transparent", "Pos.TextSecondary", null),
            ("Pos.Button.Key", "Pos.BgSurface", "Pos.TextPrimary", "Pos.Border"),
            ("Pos.Button.Tile", "Pos.TileBg", "Pos.TileText", "Pos.Border"),
            ("Pos.Chip", "Pos.ChipBg", "Pos.TextPrimary", "Pos.Border"),
            ("Pos.ListItem", "Transparent", "Pos.TextPrimary", null),
        ];

        /// <summary>
        /// Bold adds the bold weight resource. Numeric swaps in the numeric font and tabular
        /// numerals, so digits keep equal widths down a column of prices and totals.
        /// </summary>
        private static readonly (string Class, string FontSize, string Fg, bool Bold, bool Numeric)[] TextRoles =
        [
            ("Pos.Text.Title", "Pos.FontSize.Title", "Pos.TextPrimary", true, false),
            ("Pos.Text.Body", "Pos.FontSize.Body", "Pos.TextPrimary", false, false),
            ("Garvora.Text.Body", "Pos.FontSize.Body", "Pos.TextPrimary", false, false),
            ("Pos.Text.Label", "Pos.FontSize.Label", "Pos.TextSecondary", false, false),
            ("Pos.Text.Caption", "Pos.FontSize.Caption", "Pos.TextSecondary", false, false),
            ("Pos.Text.Total", "Pos.FontSize.Total", "Pos.TextPrimary", true, true),
            ("Pos.Text.Price", "Pos.FontSize.Price", "Pos.TextPrimary", false, true),
            ("Pos.Text.LineTotal", "Pos.FontSize.LineTotal", "Pos.TextPrimary", false, true),
        ];

        /// <summary>
        /// The tone is spliced into resource keys. For "Warning" the fill comes from
        /// Pos.WarningSoft, the border from Pos.Warning, and text inside from Pos.WarningText.
        /// </summary>
        private static readonly (string Class, string Tone)[] Banners =
        [
            ("Pos.Banner.Info", "Info"), ("Pos.Banner.Warning", "Warning"),
            ("Pos.Banner.Success", "Success"), ("Pos.Banner.Danger", "Danger"),
        ];

        private static readonly string[] Surfaces = ["Pos.Surface", "Pos.Badge", "Pos.Shadow.Sheet", "Pos.Divider.Line", "Garvora.Divider", "Pos.TextBox"];

        /// <summary>Every class these styles know; swapping a role removes the others.</summary>
        public static IReadOnlyList<string> All { get; } =
        [
            .. ButtonRoles.Select(r => r.Class), .. TextRoles.Select(r => r.Class),
            .. Banners.Select(b => b.Class), .. Surfaces,
        ];

        /// <summary>
        /// Each call makes a new dynamic resource reference, resolved from the resources in scope
        /// of the control the setter lands on.
        /// </summary>
        private static DynamicResourceExtension R(string key) => new(key);

        /// <summary>
        /// Only the literal key "Transparent" maps to the fixed transparent brush instead of a
        /// resource lookup. This applies to backgrounds only; foregrounds and borders always go
        /// through R.
        /// </summary>
        private static object Brush(string key) => key == "Transparent" ? Brushes.Transparent : R(key);

        /// <summary>
        /// Builds a new collection on every call. Order of Add matters: among styles that match the
        /// same control with equal weight, the later one wins. The state styles are added after
        /// each base style for this reason.
        /// </summary>
        internal static Avalonia.Styling.Styles Build()
        {
            var styles = new Avalonia.Styling.Styles();
            // Each button role yields a base, hover, pressed and disabled style for both Button
            // and ToggleButton, plus one checked style for ToggleButton. With 13 roles that is 13
            // × 9 = 117 styles. The checked fill uses AccentSoft/AccentText for Pos.ListItem and
            // Accent/OnAccent for every other role.
            foreach (var (cls, bg, fg, border) in ButtonRoles)
            {
                foreach (var type in new[] { typeof(Button), typeof(ToggleButton) })
                {
                    // The radius, minimum height and font size are picked by class. Pos.Chip gets
                    // Pos.Radius.Badge and Pos.Size.Chip. Pos.Button.Tile gets Pos.Radius.Tile.
                    // Pos.Button.Key gets Pos.Size.Key and Pos.FontSize.Key. Every other role
                    // falls back to Pos.RadiusMd, Pos.Size.Target and Pos.FontSize.Body.
                    // ChromeTemplate() runs once per style, so each style holds its own template
                    // instance.
                    styles.Add(new Style(x => x.Is(type).Class(cls))
                    {
                        Setters =
                        {
                            new Setter(TemplatedControl.TemplateProperty, ChromeTemplate()),
                            new Setter(TemplatedControl.BackgroundProperty, Brush(bg)),
                            new Setter(TemplatedControl.ForegroundProperty, R(fg)),
                            new Setter(TemplatedControl.BorderBrushProperty, border is null ? Brushes.Transparent : R(border)),
                            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(border is null ? 0 : 1)),
                            new Setter(TemplatedControl.CornerRadiusProperty, R(cls == "Pos.Chip" ? "Pos.Radius.Badge" : cls == "Pos.Button.Tile" ? "Pos.Radius.Tile" : "Pos.RadiusMd")),
                            new Setter(TemplatedControl.PaddingProperty, R("Pos.Padding.Button")),
                            new Setter(TemplatedControl.FontSizeProperty, R(cls == "Pos.Button.Key" ? "Pos.FontSize.Key" : "Pos.FontSize.Body")),
                            new Setter(TemplatedControl.FontFamilyProperty, R("Pos.Font.Ui")),
                            new Setter(Layoutable.MinHeightProperty, R(cls == "Pos.Chip" ? "Pos.Size.Chip" : cls == "Pos.Button.Key" ? "Pos.Size.Key" : "Pos.Size.Target")),
                            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                        },
                    });
                    // Hover dims only the PosChrome border, to 0.88. The content presenter sits
                    // inside that border, so the content dims with it.
                    styles.Add(Chrome(type, cls, ":pointerover", Visual.OpacityProperty, 0.88));
                    // Added after the hover style, so while a button is both hovered and pressed
                    // the pressed value of 0.75 wins.
                    styles.Add(Chrome(type, cls, ":pressed", Visual.OpacityProperty, 0.75));
                    // Disabled sets opacity on the control itself, not the chrome. Any chrome
                    // dimming multiplies with it, for example 0.5 × 0.75 = 0.375 if both states
                    // hold.
                    styles.Add(new Style(x => x.Is(type).Class(cls).Class(":disabled"))
                    {
                        Setters = { new Setter(Visual.OpacityProperty, 0.5) },
                    });
                }
                // Выбранный чип или строка списка — заливка акцента.
                styles.Add(new Style(x => x.OfType<ToggleButton>().Class(cls).Class(":checked"))
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.BackgroundProperty, R(cls == "Pos.ListItem" ? "Pos.AccentSoft" : "Pos.Accent")),
                        new Setter(TemplatedControl.ForegroundProperty, R(cls == "Pos.ListItem" ? "Pos.AccentText" : "Pos.OnAccent")),
                    },
                });
            }

            // OfType matches TextBlock exactly, not its subclasses. Font size, colour and family
            // are always set, while weight and font features are set only when the row asks for
            // them.
            foreach (var (cls, size, fg, bold, numeric) in TextRoles)
            {
                var style = new Style(x => x.OfType<TextBlock>().Class(cls))
                {
                    Setters =
                    {
                        new Setter(TextBlock.FontSizeProperty, R(size)),
                        new Setter(TextBlock.ForegroundProperty, R(fg)),
                        new Setter(TextBlock.FontFamilyProperty, R(numeric ? "Pos.Font.Numeric" : "Pos.Font.Ui")),
                    },
                };
                if (bold) style.Setters.Add(new Setter(TextBlock.FontWeightProperty, R("Pos.Weight.Bold")));
                // Pos.Text.Total gets both bold weight and tabular numerals, Pos.Text.Price only
                // the numerals.
                if (numeric) style.Setters.Add(new Setter(TextBlock.FontFeaturesProperty, GarvoraPosStyles.TabularNumerals));
                styles.Add(style);
            }

            foreach (var (cls, tone) in Banners)
            {
                styles.Add(new Style(x => x.OfType<Border>().Class(cls))
                {
                    Setters =
                    {
                        new Setter(Border.BackgroundProperty, R("Pos." + tone + "Soft")),
                        new Setter(Border.BorderBrushProperty, R("Pos." + tone)),
                        new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                        new Setter(Border.CornerRadiusProperty, R("Pos.RadiusMd")),
                        new Setter(Decorator.PaddingProperty, R("Pos.Padding.Banner")),
                    },
                });
                // The child selector reaches only TextBlocks placed directly inside the banner
                // Border. A TextBlock nested in a panel within the banner keeps its own
                // foreground.
                styles.Add(new Style(x => x.OfType<Border>().Class(cls).Child().OfType<TextBlock>())
                {
                    Setters = { new Setter(TextBlock.ForegroundProperty, R("Pos." + tone + "Text")) },
                });
            }

            // A Border with Pos.Surface gets the full card look: fill, border brush, border
            // thickness and the large radius.
            styles.Add(new Style(x => x.OfType<Border>().Class("Pos.Surface"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, R("Pos.BgSurface")),
                    new Setter(Border.BorderBrushProperty, R("Pos.Border")),
                    new Setter(Border.BorderThicknessProperty, R("Pos.BorderThickness")),
                    new Setter(Border.CornerRadiusProperty, R("Pos.RadiusLg")),
                },
            });
            // OfType matches only a plain Panel, so a Grid or StackPanel carrying this class gets
            // no fill from here.
            styles.Add(new Style(x => x.OfType<Panel>().Class("Pos.Surface"))
            {
                Setters = { new Setter(Panel.BackgroundProperty, R("Pos.BgSurface")) },
            });
            // Is matches every templated control, subclasses included, and sets only the
            // background.
            styles.Add(new Style(x => x.Is<TemplatedControl>().Class("Pos.Surface"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, R("Pos.BgSurface")) },
            });
            styles.Add(new Style(x => x.OfType<Border>().Class("Pos.Badge"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, R("Pos.AccentSoft")),
                    new Setter(Border.CornerRadiusProperty, R("Pos.Radius.Badge")),
                    new Setter(Decorator.PaddingProperty, R("Pos.Padding.Badge")),
                },
            });
            // The class name doubles as the resource key of the shadow.
            styles.Add(new Style(x => x.OfType<Border>().Class("Pos.Shadow.Sheet"))
            {
                Setters = { new Setter(Border.BoxShadowProperty, R("Pos.Shadow.Sheet")) },
            });
            // Both class names get the same bottom rule.
            foreach (var divider in new[] { "Pos.Divider.Line", "Garvora.Divider" })
            {
                styles.Add(new Style(x => x.OfType<Border>().Class(divider))
                {
                    Setters =
                    {
                        // Нижняя черта: пустая рамка — линия в 1 px, рамка строки чека — строка с чертой под ней.
                        new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                        new Setter(Border.BorderBrushProperty, R("Pos.Divider")),
                    },
                });
            }
            // No template is set, so the TextBox keeps the template of the active theme and only
            // its size, font, radius and border brush change.
            styles.Add(new Style(x => x.OfType<TextBox>().Class("Pos.TextBox"))
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, R("Pos.Size.Target")),
                    new Setter(TemplatedControl.FontSizeProperty, R("Pos.FontSize.Body")),
                    new Setter(TemplatedControl.CornerRadiusProperty, R("Pos.RadiusMd")),
                    new Setter(TemplatedControl.BorderBrushProperty, R("Pos.Border")),
                    new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                },
            });
            return styles;
        }

        /// <summary>
        /// The selector descends through Template() into the control's own template and picks the
        /// Border named PosChrome. A control with a template lacking that name matches nothing
        /// here.
        /// </summary>
        private static Style Chrome(Type type, string cls, string state, AvaloniaProperty property, object value) =>
            new(x => x.Is(type).Class(cls).Class(state).Template().OfType<Border>().Name("PosChrome"))
            {
                Setters = { new Setter(property, value) },
            };

        /// <summary>
        /// Builds a Border with a ContentPresenter inside. Template bindings forward background,
        /// border and radius to the Border, and content, padding, alignment and foreground to the
        /// presenter, so padding sits inside the chrome.
        /// </summary>
        private static FuncControlTemplate ChromeTemplate() => new((owner, scope) =>
        {
            // PART_ContentPresenter is the name Avalonia's ContentControl looks for to host its
            // content.
            var presenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
                [!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
                [!ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty),
                [!ContentPresenter.VerticalContentAlignmentProperty] = new TemplateBinding(ContentControl.VerticalContentAlignmentProperty),
                [!ContentPresenter.ForegroundProperty] = new TemplateBinding(TemplatedControl.ForegroundProperty),
            };
            var chrome = new Border
            {
                Name = "PosChrome",
                Child = presenter,
                [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                [!Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
                [!Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty),
            };
            // Registering both names in the template's name scope lets PosVisual find the chrome
            // through the scope passed with TemplateApplied.
            scope.Register(presenter.Name, presenter);
            scope.Register(chrome.Name, chrome);
            return chrome;
        });
    }
}
