/*
 * Keeps the POS window's palette and density in step with the site theme and the device's own
 * choice, and saves both choices to a JSON store under the data root. Every setter leads to Apply,
 * which builds a request from the site and device choices and sends it, with the touch, large and
 * tile-radius options, to the theme engine. Apply returns early when the request and options equal
 * the last applied pair. After a real apply it repaints a window-level resource dictionary that
 * maps Pos resources onto brand and Fluent keys, raises Changed, and posts a relayout only when
 * the metrics key differs. Paint does nothing until Attach supplies the window.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Core.Support;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.UI.Theme;

namespace Garvora.Pos.App;

/// <summary>Тема OS клиента: один путь применения, без второго пути отката.</summary>
public sealed class PosAppTheme
{
    private readonly PosThemeChoiceStore _store;
    /// <summary>
    /// The dictionary this class merged into the window, and the theme object it was built from;
    /// the theme is compared by reference, so a new theme instance always repaints.
    /// </summary>
    private ResourceDictionary? _painted;
    private GarvoraPosTheme? _paintedFor;
    private Window? _target;
    /// <summary>
    /// Loaded from the store in the constructor and saved on every change by SetDevice and SetSite.
    /// </summary>
    private PosDeviceTheme _device;
    private PosThemeSource _site;

    /// <summary>Что уже применено — чтобы повтор с тем же выбором не перерисовывал окно вновь.</summary>
    private (PosThemeRequest Request, PosThemeOptions Options)? _applied;

    public PosAppTheme(string dataRoot, ICoreLog? log = null)
    {
        // The store file sits directly in dataRoot; the constructor only loads the saved choices
        // and applies nothing until Attach or a setter calls Apply.
        _store = new PosThemeChoiceStore(Path.Combine(dataRoot, "pos-theme.json"));
        Log = log;
        (_device, _site) = _store.Load();
    }

    public ICoreLog? Log { get; set; }

    /// <summary>Фиксированный список схем OS клиента.</summary>
    public static IReadOnlyList<string> Known { get; } = [.. GarvoraPosThemes.All.Select(t => t.Id)];

    public PosDeviceTheme Device => _device;

    /// <summary>Последняя тема сайта.</summary>
    public GarvoraPosTheme SiteTheme => GarvoraPosThemes.Resolve(PosThemeChoice.SiteId(_site, Known));

    /// <summary>
    /// Touch mode is on by default; before the first Apply a change is only stored, after it the
    /// change reapplies at once.
    /// </summary>
    private bool _touch = true;
    public bool Touch
    {
        get => _touch;
        set
        {
            if (_touch == value)
            {
                return;
            }

            _touch = value;
            if (_applied.HasValue)
            {
                Apply();
            }
        }
    }

    /// <summary>
    /// Density and tile radius are set together so one Apply covers both; equal values return
    /// early, and before the first Apply the values are only stored.
    /// </summary>
    public void SetLook(bool large, double? tileRadius)
    {
        if (_large == large && _tileRadius == tileRadius)
        {
            return;
        }

        _large = large;
        _tileRadius = tileRadius;
        if (_applied.HasValue)
        {
            Apply();
        }
    }

    /// <summary>Совместимость: прежний зум читал только плотность. Новому коду нужен
    /// вид целиком — <see cref="SetLook"/>.</summary>
    public void SetLarge(bool large) => SetLook(large, _tileRadius);

    private bool _large;
    private double? _tileRadius;

    public bool Large => _large;

    /// <summary>Палитра или зум сменились.</summary>
    public event Action? Changed;

    /// <summary>
    /// Safe to call repeatedly: the request and options are rebuilt each time, and the record
    /// comparison below skips the engine and the window when neither changed.
    /// </summary>
    public void Apply()
    {
        var request = PosThemeChoice.Pick(_site, _device, Known);
        // High contrast is always passed as off; Paint instead removes its dictionary when the
        // system reports high contrast.
        var options = new PosThemeOptions(_touch, _large, ContrastHigh: false, TileRadius: _tileRadius);
        if (_applied is { } done && done.Request == request && done.Options == options)
        {
            return;
        }

        // With no running Application nothing is recorded in _applied, so a later call retries the
        // full apply.
        if (Application.Current is null)
        {
            return;
        }

        var t0 = Stopwatch.GetTimestamp();
        var result = PosTheme.Apply(request.Id, request.Base, request.Accent, options);
        var engineMs = Ms(t0);
        // Recorded before Paint and Changed, so a Changed handler that calls Apply again hits the
        // early return instead of recursing.
        _applied = (request, options);
        Log?.Info(
            "pos.theme",
            $"applied id={request.Id} mode={(_device.Mode == PosThemeMode.Own ? "own" : "site")} accent={(result.AccentApplied ? "custom" : result.AccentRejected ? "rejected" : "theme")} touch={_touch} large={_large}");
        var p0 = Stopwatch.GetTimestamp();
        Paint();
        var paintMs = Ms(p0);
        var c0 = Stopwatch.GetTimestamp();
        Changed?.Invoke();
        var changedMs = Ms(c0);
        var id = request.Id;
        // Built from the engine's current theme and options after the apply, so a palette-only
        // switch leaves the key equal and skips relayout.
        var key = MetricsKey(PosTheme.Current, PosTheme.Options);
        var relayout = key != _laidOut;
        _laidOut = key;
        // Relayout waits for Loaded priority, after queued layout work; the timing log is posted
        // again at Background, so renderedMs runs from engine start until the dispatcher reaches
        // background work.
        Dispatcher.UIThread.Post(() =>
        {
            var r0 = Stopwatch.GetTimestamp();
            if (relayout)
            {
                Relayout();
            }

            // -1 in the log means no relayout ran.
            var relayoutMs = relayout ? Ms(r0) : -1;
            Dispatcher.UIThread.Post(
                () => Log?.Info(
                    "pos.theme",
                    $"timing id={id} engineMs={engineMs} paintMs={paintMs} changedMs={changedMs} relayoutMs={relayoutMs} renderedMs={Ms(t0)}"),
                DispatcherPriority.Background);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Whole milliseconds, truncated.
    /// </summary>
    private static long Ms(long since) => (long)Stopwatch.GetElapsedTime(since).TotalMilliseconds;

    /// <summary>Все метрики темы и числовой шрифт: смена любой пересчитывает окно.</summary>
    internal static string MetricsKey(GarvoraPosTheme theme, PosThemeOptions options)
    {
        var sb = new StringBuilder(2048).Append("numeric=").Append(theme.FontNumeric).Append(';');
        foreach (var r in PosThemeResources.For(theme, options))
        {
            if (r.Kind is PosResourceKind.Color or PosResourceKind.Brush or PosResourceKind.GradientBrush)
            {
                continue;
            }

            sb.Append(r.Key).Append('=').Append(Convert.ToString(r.Value, CultureInfo.InvariantCulture)).Append(';');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Null until the first Apply, so the first Apply always relayouts.
    /// </summary>
    private string? _laidOut;

    /// <summary>Плотность меняет только метрики: окну нужен пересчет,
    /// чтобы ветки режима касания подняли шрифты в стилях.</summary>
    private void Relayout()
    {
        var windows = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.ToList()
            ?? new List<Window>();
        if (_target is not null && !windows.Contains(_target))
        {
            windows.Add(_target);
        }

        foreach (var window in windows)
        {
            foreach (var layoutable in window.GetSelfAndVisualDescendants().OfType<Layoutable>())
            {
                layoutable.InvalidateMeasure();
                layoutable.InvalidateArrange();
            }
        }
    }

    /// <summary>Последняя схема ставится сразу, без выбора пользователя.</summary>
    public void SetSite(PosThemeSource site)
    {
        if (site == _site)
        {
            return;
        }

        _site = site;
        _store.SaveLastSite(site);
        Apply();
    }

    /// <summary>
    /// Same pattern as SetSite: ignore an equal value, otherwise save, then apply.
    /// </summary>
    public void SetDevice(PosDeviceTheme device)
    {
        if (device == _device)
        {
            return;
        }

        _device = device;
        _store.SaveDevice(device);
        Apply();
    }

    /// <summary>
    /// Binds background and foreground to Pos resources and repaints on GarvoraTheme changes
    /// through the UI dispatcher. The explicit Paint after Apply covers the case where Apply
    /// returned early because the same choice was applied before this window existed.
    /// </summary>
    public void Attach(Window window)
    {
        _target = window;
        window.Res(TemplatedControl.BackgroundProperty, "Pos.BgApp");
        window.Res(TemplatedControl.ForegroundProperty, "Pos.TextPrimary");
        GarvoraTheme.Changed += (_, _) => Dispatcher.UIThread.Post(Paint);
        Apply();
        Paint();
    }

    private void Paint()
    {
        if (_target is not { } window || Application.Current is not { } app)
        {
            return;
        }

        var merged = window.Resources.MergedDictionaries;
        // Under system high contrast the overlay is removed and the cache cleared, so the window
        // falls back to the resources below it and the next normal paint rebuilds.
        if (SystemTheme.IsHighContrast())
        {
            if (_painted is not null)
            {
                merged.Remove(_painted);
            }

            _painted = null;
            _paintedFor = null;
            return;
        }

        var theme = PosTheme.Current;
        // No rebuild when the same theme object is already painted and its dictionary is still
        // merged.
        if (_painted is not null && ReferenceEquals(_paintedFor, theme) && merged.Contains(_painted))
        {
            return;
        }

        var dict = new ResourceDictionary();
        void Put(object key, object value) => dict[key] = value;

        // Copies an app-level Pos brush and its .Color companion under a brand key, each only when
        // found with the expected type; a missing Pos resource leaves that brand key to lower
        // dictionaries.
        void Alias(string kit, string pos)
        {
            if (app.TryFindResource(pos, out var value) && value is IBrush)
            {
                Put(kit + ".Brush", value);
            }

            if (app.TryFindResource(pos + ".Color", out var rgb) && rgb is Color)
            {
                Put(kit + ".Color", rgb);
            }
        }

        // Writes both the Color and a SolidColorBrush from a 24-bit RGB value.
        void Rgb(string kit, uint rgb)
        {
            var color = ToColor(rgb);
            Put(kit + ".Color", color);
            Put(kit + ".Brush", new SolidColorBrush(color));
        }

        Alias("Garvora.Brand.Bg", "Pos.BgApp");
        Alias("Garvora.Brand.Surface", "Pos.BgSurface");
        Alias("Garvora.Brand.SurfaceAlt", "Pos.BgSurfaceAlt");
        Alias("Garvora.Brand.Border", "Pos.Border");
        Alias("Garvora.Brand.TextPrimary", "Pos.TextPrimary");
        Alias("Garvora.Brand.TextMuted", "Pos.TextMuted");
        Alias("Garvora.Brand.TextFaint", "Pos.TextMuted");
        Alias("Garvora.Brand.AccentSoft", "Pos.AccentSoft");
        Alias("Garvora.Brand.Info", "Pos.Info");
        Alias("Garvora.Brand.Success", "Pos.Success");
        Alias("Garvora.Brand.Warning", "Pos.Warning");
        Alias("Garvora.Brand.Danger", "Pos.Danger");
        // Alpha bits are masked off; ReadableAccent takes the accent and the surface colour to
        // produce the brand colour.
        var surface = theme.BgSurface & 0xFFFFFFu;
        var readableAccent = PosScreenTheme.ReadableAccent(theme.Accent & 0xFFFFFFu, surface);
        Rgb("Garvora.Brand.Brand", readableAccent);

        foreach (var (key, fade) in new[]
        {
            ("TextFillColorPrimaryBrush", "Pos.TextPrimary"),
            ("TextFillColorSecondaryBrush", "Pos.TextSecondary"),
            ("TextFillColorTertiaryBrush", "Pos.TextMuted"),
            ("TextFillColorDisabledBrush", "Pos.TextDisabled"),
        })
        {
            if (app.TryFindResource(fade, out var value) && value is IBrush)
            {
                Put(key, value);
            }
        }

        var accent = theme.Accent & 0xFFFFFFu;
        // The light steps mix the accent toward white at 0.25, 0.5 and 0.7; the list passes the
        // accent twice and adds two mixes toward black at 0.2 and 0.4.
        var ramp = new AccentRamp(
            accent,
            PosScreenTheme.Mix(accent, 0xFFFFFFu, 0.25),
            PosScreenTheme.Mix(accent, 0xFFFFFFu, 0.5),
            PosScreenTheme.Mix(accent, 0xFFFFFFu, 0.7),
            accent,
            PosScreenTheme.Mix(accent, 0, 0.2),
            PosScreenTheme.Mix(accent, 0, 0.4));
        // FluentAccentMap chooses keys, colours and opacities from the ramp, depending on whether
        // the theme is dark.
        foreach (var (key, rgb, opacity) in FluentAccentMap.For(ramp, theme.IsDark))
        {
            Put(key, new SolidColorBrush(ToColor(rgb), opacity));
        }

        // A single brush is shared by every listed key, so text and glyphs on accent and checked
        // controls all use the theme's OnAccent colour.
        var onAccent = new SolidColorBrush(ToColor(theme.OnAccent & 0xFFFFFFu));
        foreach (var key in new[]
        {
            "AccentButtonForeground", "AccentButtonForegroundPointerOver", "AccentButtonForegroundPressed",
            "TextOnAccentFillColorPrimaryBrush",
            "ToggleButtonForegroundChecked", "ToggleButtonForegroundCheckedPointerOver",
            "ToggleButtonForegroundCheckedPressed",
            "CheckBoxCheckGlyphForegroundChecked", "CheckBoxCheckGlyphForegroundCheckedPointerOver",
            "CheckBoxCheckGlyphForegroundCheckedPressed",
            "RadioButtonCheckGlyphFill", "RadioButtonCheckGlyphFillPointerOver",
            "RadioButtonCheckGlyphFillPressed",
        })
        {
            Put(key, onAccent);
        }

        var accentBrush = new SolidColorBrush(ToColor(accent));
        foreach (var key in new[]
        {
            "SliderTrackValueFill", "SliderTrackValueFillPointerOver", "SliderTrackValueFillPressed",
            "SystemControlHighlightAccentBrush",
        })
        {
            Put(key, accentBrush);
        }

        // The system accent keys take Color values, not brushes.
        foreach (var (key, rgb) in new[]
        {
            ("SystemAccentColor", ramp.Accent),
            ("SystemAccentColorLight1", ramp.Light1),
            ("SystemAccentColorLight2", ramp.Light2),
            ("SystemAccentColorLight3", ramp.Light3),
            ("SystemAccentColorDark1", ramp.Dark1),
            ("SystemAccentColorDark2", ramp.Dark2),
            ("SystemAccentColorDark3", ramp.Dark3),
        })
        {
            Put(key, ToColor(rgb));
        }

        // Replacing in place keeps the overlay's position among the merged dictionaries; it is
        // appended only on the first paint or after something removed it.
        var i = _painted is null ? -1 : merged.IndexOf(_painted);
        if (i >= 0)
        {
            merged[i] = dict;
        }
        else
        {
            merged.Add(dict);
        }

        _painted = dict;
        _paintedFor = theme;
    }

    /// <summary>
    /// Reads the low 24 bits as 0xRRGGBB with full opacity. Example: 0x336699 gives R=0x33, G=0x66,
    /// B=0x99.
    /// </summary>
    private static Color ToColor(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}
