/*
 * Keeps the design view state for one design mode: the fitted layout computed from the workspace
 * size, and whether the screen view or the list view is shown. Attach wires it to the overlay by
 * adding cover, banner and list layers, chaining the mode's key hook and subscribing to change
 * events. Those events go through Queue, which merges them into one deferred pass of Relayout, bar
 * refresh and Render. Render redraws the list, banners and cover, then queues a layout audit that
 * is logged only when its line changes. Warnings, Pick and SetSizeClass drive the warnings and
 * screen-size sheets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Core.Support;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Design.Edit;
using Garvora.Pos.App.Design.Fit;
using Garvora.Pos.App.Design.Inspector;
using Garvora.Pos.App.Design.Shell;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.App.Design.ListMode;

/// <summary>
/// Stav pro jeden mód návrhu: jaký layout a jaký pohled jsou teď vidět, odkud kam se přepnout, co hlásit.
/// </summary>
public sealed class PosDesignViewState
{
  /// <summary>
  /// Keyed weakly by mode, so a state lives no longer than its mode. Attach uses AddOrUpdate, so
  /// attaching again replaces the earlier state for that mode.
  /// </summary>
  private static readonly ConditionalWeakTable<PosDesignMode, PosDesignViewState> All = [];

  private readonly PosDesignMode _mode;
  private readonly PosDesignOverlay _overlay;
  private readonly PosDesignEditor _editor;
  private readonly PosDesignListView _list;
  private readonly Grid _banners = new() { VerticalAlignment = VerticalAlignment.Top };
  private readonly ContentControl _cover;
  /// <summary>
  /// True from Attach until the overlay raises Detached. For, Queue, the deferred passes and TryKey
  /// all return early without it.
  /// </summary>
  private bool _attached;
  /// <summary>
  /// Banner dismissals last for the life of this state. They are not stored in preferences.
  /// </summary>
  private bool _sizeUnknownClosed;
  private bool _hintShown;
  private bool _hintClosed;
  /// <summary>
  /// Set while a relayout pass is posted, so a burst of events yields one pass.
  /// </summary>
  private bool _queued;

  public static PosDesignViewState? For(PosDesignMode mode) => All.TryGetValue(mode, out var state) && state._attached ? state : null;

  private PosDesignViewState(PosDesignMode mode, PosDesignOverlay overlay, PosDesignEditor editor)
  {
    _mode = mode;
    _overlay = overlay;
    _editor = editor;
    _list = new PosDesignListView(this);
    // Placeholder fit of 1024×768, non-touch, 36 DIP target. Attach replaces it right away with
    // Relayout.
    Layout = PosDesignFit.Of(1024, 768, null, false, null, 36);
    // Stays hidden and empty except in the TooSmall layout mode (see RenderCover).
    _cover = new ContentControl { Focusable = false, IsTabStop = false, IsVisible = false };
  }

  /// <summary>Přidá stav návrhu k vrstvě.</summary>
  public static PosDesignViewState Attach(PosDesignMode mode, PosDesignOverlay overlay, PosDesignEditor editor)
  {
    // The layers are added in this order: cover, banners, list. Stacking is then set by ZIndex:
    // banners 5, the cover 10 when shown, and the editor layer 1.
    var state = new PosDesignViewState(mode, overlay, editor);
    All.AddOrUpdate(mode, state);
    state._attached = true;
    overlay.AddLayer(state._cover);
    overlay.AddLayer(state._banners);
    state._banners.ZIndex = 5;
    overlay.AddLayer(state._list);
    // The selected element's action panel is drawn on the editor's layer, so that layer lies above the list.
    editor.Layer.ZIndex = 1;
    var keyHook = mode.KeyHook;
    // This state sees each key first. Only keys it does not handle fall through to the hook that
    // was set before.
    mode.KeyHook = (chord, key) => state.TryKey(chord, key) || (keyHook?.Invoke(chord, key) ?? false);
    mode.Changed += state.Queue;
    overlay.Scanned += state.Queue;
    overlay.SizeChanged += (_, _) => state.Queue();
    // Pushes the list down by the banner height, so banners never cover its top rows.
    state._banners.SizeChanged += (_, _) => state._list.Margin = new Thickness(0, state._banners.Bounds.Height, 0, 0);
    overlay.Detached += state.Detach;
    // Relayout must run before StartView so the start view is based on the real layout mode. It
    // also sets _lastMode, so the reset rule in Relayout does not fire on this first pass.
    state.Relayout();
    state.View = PosDesignFit.StartView(state.Layout.Mode, mode.Shell.Session.Prefs.DesignView);
    state.Queue();
    return state;
  }

  /// <summary>
  /// Only Changed and Scanned are unsubscribed. The remaining handlers still fire, but Queue and
  /// TryKey stop at the _attached check.
  /// </summary>
  private void Detach()
  {
    _attached = false;
    _mode.Changed -= Queue;
    _overlay.Scanned -= Queue;
  }

  internal PosDesignMode Mode => _mode;
  internal PosDesignEditor Editor => _editor;
  internal PosDesignOverlay Overlay => _overlay;

  /// <summary>Rozvržení, podle kterého se vykresluje.</summary>
  public PosDesignFitLayout Layout { get; private set; }

  /// <summary>Jaký pohled je teď vidět.</summary>
  public PosDesignViewKind View { get; private set; }

  /// <summary>Je vidět seznam? V režimu <see cref="PosDesignLayoutMode.TooSmall" /> ne.</summary>
  public bool ListActive => _attached && View == PosDesignViewKind.List && Layout.Mode != PosDesignLayoutMode.TooSmall;

  internal bool Touch => _mode.Shell.Window.AppTheme.Touch;
  /// <summary>
  /// Null when the physical size is unknown, so fitting falls back to DIP-only rules.
  /// </summary>
  internal double? DipPerMm => SizeUnknown ? null : _mode.Shell.Session.ScreenDipPerMm;
  internal bool SizeUnknown => PosDesignFit.SizeUnknown(Touch, _mode.Shell.Session.ScreenSize.Source);

  /// <summary>Nastaví pohled; volitelně si ho zapamatuje v předvolbách.</summary>
  public void SetView(PosDesignViewKind view, bool remember = true)
  {
    // The preference is written even when the view is already shown, so an explicit choice is kept
    // across later layout-mode changes (see Relayout).
    if (remember) _mode.Shell.Session.Prefs.DesignView = PosDesignFit.ViewCode(view);
    if (View == view) return;
    View = view;
    // Only a real change clears the selection and redraws the list, banners, cover and bar.
    _editor.Deselect();
    Render();
    _overlay.RefreshBar();
  }

  /// <summary>Přejde na obrazovku a prvek se vybere.</summary>
  internal void Locate(string id)
  {
    SetView(PosDesignViewKind.Screen, remember: true);
    _mode.Select(id, true);
  }

  // -- Překreslení -------------------------------------------------------

  internal void Queue()
  {
    // Background priority lets pending input and layout finish first, so Relayout reads fresh
    // bounds.
    if (_queued || !_attached) return;
    _queued = true;
    Dispatcher.UIThread.Post(() =>
    {
      _queued = false;
      // A closed or missing session ends the pass, even though it was already posted.
      if (!_attached || _mode.Session is not { Closed: false }) return;
      Relayout();
      _overlay.RefreshBar();
      Render();
    }, DispatcherPriority.Background);
  }

  /// <summary>Přepočte rozhodnutí podle pracovní plochy. Vrací true, změní-li se režim rozvržení.</summary>
  private bool Relayout()
  {
    // The size comes from overlay bounds, then shell bounds, then 1024×768. For example, before
    // the first layout pass both widths are 0, so width becomes 1024.
    var width = _overlay.Bounds.Width > 0 ? _overlay.Bounds.Width : _mode.Shell.Bounds.Width;
    var height = _overlay.Bounds.Height > 0 ? _overlay.Bounds.Height : _mode.Shell.Bounds.Height;
    if (width < 1) width = 1024;
    if (height < 1) height = 768;
    // The minimum touch target is the "Pos.Size.Target" resource when it is a double; otherwise it
    // is 36.
    var target = _overlay.TryFindResource("Pos.Size.Target", out var t) && t is double d ? d : 36;
    var session = _mode.Shell.Session;
    Layout = PosDesignFit.Of(width, height, session.ScreenSize.Class, Touch, DipPerMm, target);
    var changed = _lastMode != Layout.Mode;
    // The view resets to the layout's default only when the mode actually changes after the first
    // pass and no view preference is stored. Example: Wide→Narrow with no preference switches to
    // Layout.DefaultView; once SetView has stored a choice, the view stays.
    if (changed && _lastMode is not null && PosDesignFit.ParseView(session.Prefs.DesignView) is null) View = Layout.DefaultView;
    _lastMode = Layout.Mode;
    return changed;
  }

  private void Render()
  {
    // In TooSmall the list is hidden and not rendered; the cover takes its place.
    _list.IsVisible = ListActive;
    if (ListActive) _list.Render();
    RenderBanners();
    RenderCover();
    QueueAudit();
  }

  private PosDesignLayoutMode? _lastMode;
  private bool _auditQueued;
  private string? _lastAudit;

  /// <summary>Poslední řádek zápisu do protokolu.</summary>
  public string? LastAudit => _lastAudit;

  /// <summary>
  /// Zapíše kontrolu rozvržení do protokolu — cíle, velikosti a problémy z <see cref="PosDesignFitAudit" />.
  /// Odloženě a jen tehdy, když se řádek proti poslednímu zápisu změnil.
  /// </summary>
  private void QueueAudit()
  {
    // Uses its own flag, separate from _queued, so one audit runs per burst of renders.
    if (_auditQueued) return;
    _auditQueued = true;
    Dispatcher.UIThread.Post(() =>
    {
      _auditQueued = false;
      if (!_attached || _mode.Session is not { Closed: false }) return;
      // Measures the whole top-level window when there is one, so targets outside the overlay are
      // counted too.
      var host = TopLevel.GetTopLevel(_overlay) is Visual top ? top : _overlay;
      // Skips the audit until the host has been laid out.
      if (host.Bounds.Width < 1) return;
      var targets = PosDesignFitAudit.Targets(host);
      var problems = PosDesignFit.Audit(targets, host.Bounds.Width, host.Bounds.Height, Layout.MinTargetDip);
      var line = PosDesignFitAudit.Line(Layout, View, targets.Count, problems);
      // Identical lines are not logged again, so repeated renders add nothing to the log.
      if (line == _lastAudit) return;
      _lastAudit = line;
      _mode.Shell.Window.Log.Info("pos.design", line);
    }, DispatcherPriority.Background);
  }

  // -- Upozornění --------------------------------------------------------

  /// <summary>
  /// Upozornění na prvky: příliš malé cíle, neznámý rozměr obrazovky a přetečení panelu funkcí.
  /// </summary>
  public IReadOnlyList<PosDesignWarning> Warnings()
  {
    var rules = _editor.Rules;
    // With no rules loaded, there are no warnings.
    if (rules is null) return [];
    // Zones in FittedZones and present in the registry get a full fit check. Other design zones
    // present in the registry only list their on-screen elements, with an empty second list.
    var zones = new List<PosDesignZoneFit>(PosDesignListRules.FittedZones
        .Where(z => _overlay.Registry.Zones.ContainsKey(z))
        .Select(z => PosDesignFit.ZoneFit(z, rules.Order(z), OnScreen)));
    foreach (var zone in rules.Design.Zones.Keys.Where(z => !PosDesignListRules.FittedZones.Contains(z) && _overlay.Registry.Zones.ContainsKey(z)))
      zones.Add(new PosDesignZoneFit(zone, rules.Order(zone).Where(OnScreen).ToList(), []));

    // Sizes are keyed by surface id; a later surface with the same id overwrites an earlier one.
    var sizes = new Dictionary<string, (double W, double H)>(StringComparer.Ordinal);
    foreach (var surface in _overlay.Registry.Items) sizes[surface.Id] = (surface.Box.W, surface.Box.H);
    var warnings = PosDesignFit.Warnings(Touch, _mode.Shell.Session.ScreenSize.Source,
        _mode.Shell.Session.ScreenDipPerMm, zones, sizes, id => PosDesignCatalog.Element(id)?.Money == true).ToList();

    // A key already warned of as off the screen is not listed twice.
    foreach (var key in (rules.Design.Pad?.Overflow ?? []).Where(k => !warnings.Any(w => w.Kind == PosDesignWarningKind.Overflow && w.Id == k)))
      warnings.Add(new PosDesignWarning(PosDesignWarningKind.Overflow, key, "functionPad", null, Money: false));
    return warnings;
  }

  /// <summary>Je prvek na pracovní ploše? Prvky jen v seznamu funkcí se nepočítají.</summary>
  internal bool OnScreen(string id)
  {
    var surface = _overlay.Registry.Find(id);
    // A surface registered under the extra automation id is the function-list copy, not a
    // placement on the workspace.
    return surface is not null && surface.AutomationId != PosDesignOverlay.ExtraAutomationId(id);
  }

  /// <summary>Velikost prvku na pracovní ploše, null není na plátně. Z lišty a seznamu upozornění.</summary>
  internal (double W, double H)? SizeOf(string id)
  {
    if (!OnScreen(id) || _overlay.Registry.Find(id) is not { } s) return null;
    return (s.Box.W, s.Box.H);
  }

  internal string WarningText(PosDesignWarning w) => w.Kind switch
  {
    PosDesignWarningKind.SizeUnknown => PosAppStrings.DesignModeWarnSizeUnknown,
    PosDesignWarningKind.Overflow when w.Zone == "functionPad" => _editor.NameOf(w.Id!) + " — " + PosAppStrings.DesignModeWarnOverflowPad,
    PosDesignWarningKind.Overflow => _editor.NameOf(w.Id!) + " — " + PosAppStrings.DesignModeWarnOverflow,
    _ => _editor.NameOf(w.Id!) + " — " + (w.Money ? PosAppStrings.DesignModeWarnSmallMoney(Mm(w.Mm)) : PosAppStrings.DesignModeWarnSmall(Mm(w.Mm)))
  };

  /// <summary>
  /// Null gives "0", and 12.34 gives "12.3" (with a comma in a comma-decimal culture).
  /// </summary>
  internal static string Mm(double? mm) => (mm ?? 0).ToString("0.#", CultureInfo.CurrentCulture);

  internal void OpenWarnings() => _mode.Shell.Open(new PosDesignWarningsSheet(this), "design-warnings", SheetPlacement.Right, 420);

  /// <summary>Z upozornění se jde na prvek — a v seznamu funkcí se uvidí a dá se upravit.</summary>
  internal void Pick(PosDesignWarning w)
  {
    // A size-unknown warning, or one with no element id, opens the screen-size sheet instead of
    // selecting an element.
    if (w.Kind == PosDesignWarningKind.SizeUnknown || w.Id is null) { OpenSizeChoice(); return; }
    // In list view the row is focused first, so the selected element is scrolled into view there.
    if (ListActive) _list.FocusKey(w.Id);
    _mode.Select(w.Id, true);
  }

  internal void OpenSizeChoice() => _mode.Shell.Open(new PosDesignSizeSheet(this), "design-screen-size", SheetPlacement.Center, 480);

  /// <summary>Zvolí rozměr — a vzniklé upozornění se v dalším kole sklidí.</summary>
  internal void SetSizeClass(string id)
  {
    // The "auto" choice clears the stored size class and returns to detection.
    _mode.Shell.Session.SetScreenSizeClass(id == "auto" ? null : id);
    _mode.Shell.TakingView?.RefreshDesign();
    // The overlay is rescanned after the size change, so the next queued pass sees new sizes and
    // drops warnings that no longer apply.
    _overlay.Rescan();
    Queue();
    _overlay.RefreshBar();
  }

  // -- Drobné pásky ------------------------------------------------------

  private void RenderBanners()
  {
    // Banners are rebuilt from scratch on every render.
    _banners.Children.Clear();
    var stack = new StackPanel { Margin = new Thickness(8, 6, 8, 0), HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 720 };
    // The size-unknown banner is never shown over the TooSmall cover, and it stays gone once
    // closed.
    if (Layout.Mode != PosDesignLayoutMode.TooSmall && SizeUnknown && !_sizeUnknownClosed)
    {
      stack.Children.Add(PosDesignFitBar.Plate(
          PosAppStrings.DesignModeWarnSizeUnknown, "pos-dm-size-unknown",
          Ux.Button(PosAppStrings.DesignModeSizeUnknownSet, "pos-dm-size-unknown-set", OpenSizeChoice, ButtonKind.Tonal, grow: true),
          () => { _sizeUnknownClosed = true; RenderBanners(); }, Layout.MinTargetDip));
    }
    // The list-view hint appears only in Narrow layout with the screen view. If it was shown once
    // and the condition later fails, the else branch marks it closed, so it never comes back.
    if (Layout.Mode == PosDesignLayoutMode.Narrow && View == PosDesignViewKind.Screen && !_hintClosed)
    {
      _hintShown = true;
      stack.Children.Add(PosDesignFitBar.Plate(
          PosAppStrings.DesignModeHintList, "pos-dm-hint-list",
          Ux.Button(PosAppStrings.DesignModeViewList, null, () => { _hintClosed = true; SetView(PosDesignViewKind.List); }, ButtonKind.Tonal, grow: true),
          () => { _hintClosed = true; RenderBanners(); }, Layout.MinTargetDip));
    }
    else if (_hintShown) _hintClosed = true;
    if (stack.Children.Count > 0) _banners.Children.Add(stack);
    // An empty banner grid ignores hit testing, so it does not block clicks on the layers below.
    _banners.IsHitTestVisible = stack.Children.Count > 0;
  }

  // -- Zákryv ------------------------------------------------------------

  private void RenderCover()
  {
    // Outside TooSmall the content is also dropped, so the cover holds no controls while hidden.
    if (Layout.Mode != PosDesignLayoutMode.TooSmall) { _cover.IsVisible = false; _cover.Content = null; return; }
    _cover.Content = PosDesignFitBar.TooSmall(() => _mode.OpenSite(), _mode.Cancel, Layout.MinTargetDip);
    _cover.IsVisible = true;
    // ZIndex 10 puts the cover above the banners (5), the list and the editor layer.
    _cover.ZIndex = 10;
  }

  // -- Klávesy -----------------------------------------------------------

  private bool TryKey(string chord, Key key)
  {
    if (!_attached || _mode.Session is not { Closed: false }) return false;
    // In TooSmall every key except Escape is swallowed. Escape goes on to the previous hook.
    if (Layout.Mode == PosDesignLayoutMode.TooSmall) return chord != "Escape";
    switch (chord)
    {
      // Ctrl+1 and Ctrl+2 switch views and store the choice in any layout except TooSmall.
      case "Ctrl+1": SetView(PosDesignViewKind.Screen); return true;
      case "Ctrl+2": SetView(PosDesignViewKind.List); return true;
    }
    if (!ListActive) return false;
    // Klávesy v panelu akcí patří panelu.
    var focus = TopLevel.GetTopLevel(_overlay)?.FocusManager?.GetFocusedElement() as Visual;
    // Keys pressed while focus is inside the action panel are left to that panel.
    if (focus is not null && Within<PosDesignActionPanel>(focus)) return false;
    return _list.TryKey(chord);
  }

  /// <summary>
  /// Walks up the visual parents, starting with d itself, and returns true at the first T.
  /// </summary>
  private static bool Within<T>(Visual d)
  {
    for (Visual? v = d; v is not null; v = v.GetVisualParent()) if (v is T) return true;
    return false;
  }
}
