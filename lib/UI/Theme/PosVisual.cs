/*
 * Adds two attached properties to templated controls, a box shadow and a left-edge stripe brush,
 * and paints them onto the "PosChrome" Border of the theme's button template. The first change of
 * either property hooks the control once to TemplateApplied, so painting is redone each time the
 * template is rebuilt. Painting also runs at once, in case a chrome already exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Garvora.UI.Theme;

/// <summary>
/// Extra looks for the till's templated controls, drawn on the template's "PosChrome" border:
/// a shadow effect and a stripe along the left edge (the selected row's mark).
/// </summary>
public sealed class PosVisual : AvaloniaObject
{
    public static readonly AttachedProperty<BoxShadows> EffectProperty =
        AvaloniaProperty.RegisterAttached<PosVisual, TemplatedControl, BoxShadows>("Effect");

    public static readonly AttachedProperty<IBrush?> StripeBrushProperty =
        AvaloniaProperty.RegisterAttached<PosVisual, TemplatedControl, IBrush?>("StripeBrush");

    private const double StripeWidth = 4;

    static PosVisual()
    {
        EffectProperty.Changed.AddClassHandler<TemplatedControl>((c, _) => Hook(c));
        StripeBrushProperty.Changed.AddClassHandler<TemplatedControl>((c, _) => Hook(c));
    }

    public static void SetEffect(TemplatedControl control, BoxShadows value) => control.SetValue(EffectProperty, value);

    /// <summary>
    /// Marks a control already subscribed, so repeated property changes add no further
    /// TemplateApplied handlers.
    /// </summary>
    private static readonly AttachedProperty<bool> HookedProperty =
        AvaloniaProperty.RegisterAttached<PosVisual, TemplatedControl, bool>("Hooked");

    private static void Hook(TemplatedControl control)
    {
        if (!control.GetValue(HookedProperty))
        {
            control.SetValue(HookedProperty, true);
            // The border is looked up in the new template's name scope, so a re-templated control
            // keeps its shadow and stripe.
            control.TemplateApplied += (_, e) => Paint(control, e.NameScope.Find<Border>("PosChrome"));
        }
        Paint(control, null);
    }

    private static void Paint(TemplatedControl control, Border? chrome)
    {
        // Without a given border, the visual tree is searched. Before the template is applied
        // nothing is found, and painting waits for TemplateApplied.
        chrome ??= Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(control).OfType<Border>().FirstOrDefault(b => b.Name == "PosChrome");
        if (chrome is null)
            return;
        chrome.BoxShadow = control.GetValue(EffectProperty);
        if (control.GetValue(StripeBrushProperty) is { } stripe)
        {
            // Полоса рисуется левой гранью рамки поверх обычной толщины.
            var t = control.BorderThickness;
            // Only the left edge is widened, and the whole border takes the stripe brush. A
            // control thickness of 1 gives a chrome thickness of 4,1,1,1.
            chrome.BorderThickness = new Thickness(StripeWidth, t.Top, t.Right, t.Bottom);
            chrome.BorderBrush = stripe;
        }
    }
}
