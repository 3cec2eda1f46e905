/*
 * Builds the geometry sheet for the order-taking screen as one picker per layout key. Each
 * picker's choices come from PosDesignGeometryRules, computed from the taking view's current
 * geometry state. Render runs once when the sheet is built and again each time
 * PosDesignBlockSheets.Live reports a change. Every run clears the column and rebuilds it. The
 * footer is also rebuilt, measured against the editor's step count taken when the sheet opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.App.Design.Blocks;

/// <summary>Geometry block sheet: picker choices for the order-taking screen's layout. When an automatic fallback is in
/// effect, a warning names the reason. A reset button ends the sheet.</summary>
public sealed class PosDesignGeometrySheet : UserControl, IPosSheet
{
    /// <summary>Keys in display order; keys not listed here follow.</summary>
    internal static readonly string[] Order = new[] { "ticketSide", "uiScale", "ticketWidth", "layoutMode" };

    /// <summary>Automation id prefix for the choices of each key.</summary>
    private static string Tail(string key) => key switch
    {
        "ticketSide" => "pos-dm-geo-side-",
        "ticketWidth" => "pos-dm-geo-width-",
        "layoutMode" => "pos-dm-geo-layout-",
        _ => "pos-dm-geo-scale-"
    };

    /// <summary>
    /// Returns the keys listed in Order first, then any remaining rule keys in their rule order. A
    /// key in Order that has no rule is dropped.
    /// </summary>
    internal static IEnumerable<string> Keys()
    {
        // Materialized to a list so the Contains checks below reuse one snapshot rather than
        // re-running the Select for each key.
        var known = PosDesignGeometryRules.Keys.Select(k => k.Key).ToList();
        // Example: rules with keys layoutMode, uiScale and foo yield uiScale, layoutMode, foo.
        return Order.Where(known.Contains).Concat(known.Where(k => !Order.Contains(k)));
    }

    private readonly PosDesignEditor _ed;
    private readonly int _openedAt;
    private readonly StackPanel _col = new();
    private readonly Border _foot = new();

    public PosDesignGeometrySheet(PosDesignEditor ed)
    {
        _ed = ed;
        // The step count is captured before the first Render, so the footer compares every later
        // edit against the state at opening.
        _openedAt = PosDesignBlockSheets.Steps(ed);
        Content = PosSheet.Frame(PosAppStrings.DesignModeGeometryTitle, _col, () => ed.Shell.Close(this), "pos-dm-geometry", _foot, scrollBody: true, gateFrame: true);
        Render();
        PosDesignBlockSheets.Live(this, ed, Render);
    }

    private void Render()
    {
        // Render is called again on every live update, so the old children are removed before the
        // sheet is rebuilt.
        _col.Children.Clear();
        _foot.Child = PosDesignBlockSheets.Footer(_ed, _openedAt);
        var taking = _ed.Shell.TakingView;
        // Without a taking view, the column stays empty and only the footer is refreshed.
        if (taking is null) return;
        var st = PosDesignBlockSheets.Strings(_ed);
        var (view, onAbove, onMenu) = taking.DesignGeometryState();
        var auto = taking.DesignAutoReason();
        if (auto is not null)
        {
            var note = Ux.Banner(PosAppStrings.DesignModeGeoAuto(st.AutoWhy(auto)), BannerTone.Warning, "pos-dm-geo-auto");
            note.Margin = new Thickness(0, 0, 0, 8);
            _col.Children.Add(note);
        }
        foreach (var key in Keys())
        {
            _col.Children.Add(Ux.Section(st.GeoKey(key)));
            _col.Children.Add(PosDesignBlockSheets.Choices(_ed, PosDesignGeometryRules.Choices(view, key), Tail(key), v => st.GeoValue(key, v), st.ToastScreen));
            // && binds tighter than ||, so this reads as (uiScale and onAbove) or (ticketSide and
            // onMenu).
            if (key == "uiScale" && onAbove || key == "ticketSide" && onMenu)
                _col.Children.Add(Ux.Caption(st.DeviceOwn));
        }
        _col.Children.Add(PosDesignBlockSheets.ResetButton(_ed, "pos-dm-geo-reset", PosDesignGeometryRules.Reset(), st.ToastScreen));
    }
}
