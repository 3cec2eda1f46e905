/*
 * Lists the design-mode buttons shown on screen, with each one's position relative to a root
 * visual and whether it sits inside a ScrollViewer, and formats a one-line summary of a fit check.
 * Targets walks the visual tree depth-first and keeps only buttons whose automation id passes
 * Counts.
 */
namespace Garvora.Pos.App.Design.Fit;

using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.VisualTree;

public static class PosDesignFitAudit
{
    public static IReadOnlyList<PosDesignUiTarget> Targets(Visual root)
    {
        List<PosDesignUiTarget> a = [];
        Stack<(Visual Visual, bool InScroller)> s = [];
        s.Push((root, false));
        while (s.Count > 0)
        {
            (Visual v, bool inScr) = s.Pop();
            // A hidden visual is skipped together with its whole subtree, since its children are
            // never pushed.
            if (!v.IsVisible)
            {
                continue;
            }

            // Once any ancestor is a ScrollViewer, every descendant carries the flag.
            bool scr = inScr || v is ScrollViewer;
            if (v is Button b && b.IsEffectivelyVisible)
            {
                string? id = AutomationProperties.GetAutomationId(b);
                if (id is { Length: > 0 } && Counts(id))
                {
                    // When TranslatePoint gives no point relative to root, the button is left out.
                    Point? p = v.TranslatePoint(new Point(0, 0), root);
                    if (p is Point pt)
                    {
                        a.Add(new PosDesignUiTarget(id, pt.X, pt.Y, v.Bounds.Width, v.Bounds.Height, scr));
                    }
                }
            }

            List<Visual> ch = [.. v.GetVisualChildren()];
            // Children are pushed in reverse so that they pop in their visual-tree order, which
            // keeps the targets in document order.
            for (int i = ch.Count - 1; i >= 0; i--)
            {
                s.Push((ch[i], scr));
            }
        }

        return a;
    }

    /// <summary>Учитываются кнопки конструктора (pos-dm-*) и выбора размера экрана, кроме pos-dm-el-*.</summary>
    public static bool Counts(string id) =>
        (id.StartsWith("pos-dm-", StringComparison.Ordinal)
         || id.StartsWith("pos-screen-size-choice", StringComparison.Ordinal))
        && !id.StartsWith("pos-dm-el-", StringComparison.Ordinal);

    /// <summary>
    /// Invariant culture keeps the number format the same on every machine. Only the first 12
    /// problems are listed, while problems= still gives the full count, so 15 problems list 12
    /// entries.
    /// </summary>
    public static string Line(
        PosDesignFitLayout l,
        PosDesignViewKind view,
        int targets,
        IReadOnlyList<PosDesignUiProblem> problems) =>
        string.Create(CultureInfo.InvariantCulture, $"design.fit mode={l.Code} view={PosDesignFit.ViewCode(view)} win={l.Width:0}x{l.Height:0} min={l.MinTargetDip:0} targets={targets} problems={problems.Count}")
        + (problems.Count == 0 ? "" : " " + string.Join(",", problems.Take(12).Select(p => p.AutomationId + ":" + p.Problem)));
}
