/*
 * Builds the settings sheet for printed documents: a list of documents, an editor for the selected
 * one and a live sample, all drawn from PosPrintDocsModel. When the model raises Changed, OnModel
 * moves to the UI thread and runs a full Render of columns, list, editor, preview and footer.
 * While a text box is being typed into, the _quiet flag narrows that to a preview-only redraw.
 * Most controls keep no state of their own: a click calls a model setter, and the next render
 * rebuilds the controls from the model's effective values. Window size picks a PrintDocsLayout
 * through PrintDocsFit, and Relayout redraws only when that layout or the compact flag changes.
 * The static helpers near the end draw a PrintDocument, sheet page or label page as a scaled
 * sample, and Gray turns an uploaded picture into grey bytes.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;
using Garvora.Pos.Print;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;
using Garvora.Orders.Bill;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
namespace Garvora.Pos.App.Screens;

/// <summary>Офис → Настройки → «Печать документов»: каталог в <see cref="PosPrintDocsModel"/>.</summary>
public sealed class PrintDocsView : UserControl, IPosSheet
{
    /// <summary>
    /// Host shell: supplies the session and the approval request, and closes this sheet in
    /// CloseAskedAsync.
    /// </summary>
    private readonly PosShell _shell;
    private readonly PosPrintDocsModel _m;
    private readonly PosPrintDocsWords _w;
    /// <summary>
    /// The three scroll viewers wrap the list, editor and preview hosts; ArrangeColumns sizes their
    /// grid columns and switches their visibility on every render.
    /// </summary>
    private readonly ScrollViewer _listScroll;
    private readonly ScrollViewer _editScroll;
    private readonly ScrollViewer _prevScroll;
    /// <summary>
    /// Separate strings for the preview-step button and the keyboard-shortcut tooltips in the
    /// footer.
    /// </summary>
    private readonly PrintDocsFitWords _fw;
    /// <summary>
    /// Only read in the Steps layout: the footer button flips it, and ArrangeColumns then gives the
    /// whole width to the preview column.
    /// </summary>
    private bool _previewStep;
    /// <summary>
    /// Set by FitHost from the window height; when true, the editor puts "back" and the title on
    /// one row and hides hints in tooltips.
    /// </summary>
    private bool _compact;
    /// <summary>Перерисовка без пересборки столбцов: текст пишется в черновик на каждой букве.</summary>
    private bool _quiet;
    /// <summary>
    /// When set, PickImageAsync calls it instead of opening the system file picker, and its result
    /// is used as the chosen path.
    /// </summary>
    internal static Func<Task<string?>>? PickImageOverride { get; set; }
    /// <summary>
    /// Null means the location's printers were never requested. LoadPrinters sets an empty list at
    /// once and the real list when it arrives, so a render between the two does not start a second
    /// load.
    /// </summary>
    private IReadOnlyList<LocationPrinter>? _printers;
    /// <summary>
    /// Remembered so the window's SizeChanged handler is attached only once and can be detached in
    /// OnClosed.
    /// </summary>
    private TopLevel? _host;
    /// <summary>
    /// Monospace fallback chain for the preview, so fixed-width columns line up the way they do on
    /// the tape.
    /// </summary>
    private static readonly FontFamily Mono = new("JetBrains Mono, Ubuntu Mono, DejaVu Sans Mono, Liberation Mono, monospace");
    private PosPrintDocsTexts T => _m.Texts;
    internal PosPrintDocsModel Model => _m;
    internal PrintDocsLayout LayoutMode => _layout;
    /// <summary>
    /// Entry point: builds the shared model for the session and opens the view centred in the
    /// shell, optionally with a document kind already selected.
    /// </summary>
    public static void Open(PosShell shell, string? kind = null)
    {
        // The model gets an approval callback that asks the operator for a Settings approval and
        // reports true only when the request returns a non-null answer.
        PosPrintDocsModel model = PosPrintDocsModels.For(shell.Session, async () => await shell.Models.Operator.RequestApprovalAsync(ApprovalKind.Settings, "print-docs") != null);
        // 1480 is the requested sheet width, the same value WindowWidth falls back to when nothing
        // has been measured yet.
        shell.Open(new PrintDocsView(shell, model, kind), "pos-print-docs", SheetPlacement.Center, 1480);
    }
    internal PrintDocsView(PosShell shell, PosPrintDocsModel model, string? kind)
    {
        _shell = shell;
        _m = model;
        _w = new PosPrintDocsWords(shell.Session.Locale);
        _fw = new PrintDocsFitWords(shell.Session.Locale);
        // Three columns: list, editor, preview. Their widths are not set here; ArrangeColumns
        // rewrites them on every render.
        _grid.ColumnDefinitions.Add(new ColumnDefinition());
        _grid.ColumnDefinitions.Add(new ColumnDefinition());
        _grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The 12-unit right margin is the gap between columns; the editor's margin is changed
        // later depending on whether the preview is shown.
        _listScroll = new ScrollViewer { Content = _list, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 12, 0) };
        _editScroll = new ScrollViewer { Content = _editor, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 12, 0) };
        _prevScroll = new ScrollViewer { Content = _preview, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        Grid.SetColumn(_editScroll, 1);
        Grid.SetColumn(_prevScroll, 2);
        _grid.Children.Add(_listScroll);
        _grid.Children.Add(_editScroll);
        _grid.Children.Add(_prevScroll);
        // The frame's close button goes through CloseAskedAsync, so unsaved edits trigger the
        // discard prompt instead of closing at once.
        Content = PosSheet.Frame(T.Title, _grid, () => _ = CloseAskedAsync(), "pos-print-docs", _footer, "pos-print-docs-close");
        AutomationProperties.SetName(this, T.Title);
        MinHeight = 560;
        // Subscribing before Open(kind) means any change raised while the model opens the
        // requested document also reaches OnModel.
        _m.Changed += OnModel;
        _m.Open(kind);
        // The layout is computed before the first Render so the first draw already uses the mode
        // for the current width instead of the initial Trio.
        _layout = PrintDocsFit.Layout(WindowWidth());
        KeyDown += OnKeys;
        Render();
        // The sheet's own size change also triggers Relayout; Relayout redraws only when something
        // actually changed.
        SizeChanged += (_, _) => Relayout();
        Loaded += (_, _) =>
        {
            // The TopLevel is only reachable once the control is attached, so the window-size hook
            // is added here. The _host check stops a second Loaded from adding another handler.
            var top = TopLevel.GetTopLevel(this);
            if (top != null && _host == null)
            {
                _host = top;
                top.SizeChanged += OnHostSize;
            }
            Relayout();
        };
    }
    /// <summary>Окно сменило размер — пересчитываем раскладку.</summary>
    private void OnHostSize(object? sender, SizeChangedEventArgs e) => Relayout();
    /// <summary>Высота и ширина листа — по размеру окна.</summary>
    private void FitHost()
    {
        // Sizes the sheet to the window: the compact flag and the height limits come from
        // PrintDocsFit, and the width is capped 32 units below the window width.
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var b = top.Bounds;
        // Before the window is measured its bounds are zero; in that case the current limits are
        // kept.
        if (b.Width <= 0 || b.Height <= 0) return;
        _compact = PrintDocsFit.Compact(b.Height);
        var (min, max) = PrintDocsFit.Height(b.Height);
        MaxHeight = max;
        MinHeight = min;
        // Example: a 1000-wide window gives MaxWidth 968; a 200-wide window still gets 300, the
        // floor.
        MaxWidth = Math.Max(300d, b.Width - 32d);
    }
    private void OnKeys(object? sender, KeyEventArgs e)
    {
        // Only exactly Control counts (Ctrl+Shift+S does nothing). Shortcuts are also ignored with
        // no document selected or while the model is busy.
        if (e.KeyModifiers != KeyModifiers.Control || _m.Ui.Kind == null || _m.Ui.Busy) return;
        // Ctrl+S saves under the same condition that enables the Save button: there are edits or
        // the sheet is still locked, and no code has an error.
        if (e.Key == Key.S && (_m.Ui.Dirty || !_m.Ui.Unlocked) && !_m.HasCodeErrors) { _ = _m.SaveAsync(); e.Handled = true; return; }
        // Ctrl+P starts a test print; the task is not awaited, and the model reports the outcome
        // through its banner.
        if (e.Key == Key.P) { _ = _m.TestPrintAsync(); e.Handled = true; }
    }
    /// <summary>
    /// Width used to choose the layout: the window's width when known, otherwise the sheet's own
    /// width plus the 32 taken off in FitHost, otherwise the 1480 requested in Open.
    /// </summary>
    private double WindowWidth()
    {
        TopLevel? t = TopLevel.GetTopLevel(this);
        return t != null && t.Bounds.Width > 0 ? t.Bounds.Width : Bounds.Width > 0 ? Bounds.Width + 32 : 1480;
    }
    /// <summary>Перерисовать раскладку только когда что-то изменилось (или сменилась компактность) — иначе получился бы цикл.</summary>
    private void Relayout()
    {
        // The compact flag is saved before FitHost can change it, so a height-only change that
        // flips compactness still triggers a redraw.
        bool was = _compact;
        FitHost();
        PrintDocsLayout next = PrintDocsFit.Layout(WindowWidth());
        // Nothing changed, so no redraw. Rendering changes sizes, which fires SizeChanged again,
        // and without this return that could loop.
        if (next == _layout && was == _compact) return;
        _layout = next;
        Render();
    }
    /// <summary>
    /// The grid and the four content hosts keep their identity for the life of the view; each
    /// render only replaces their Content.
    /// </summary>
    private readonly Grid _grid = new();
    private readonly ContentControl _list = new();
    private readonly ContentControl _editor = new();
    private readonly ContentControl _preview = new();
    private readonly ContentControl _footer = new();
    /// <summary>Текущая раскладка по ширине — удерживается между перерисовками, чтобы знать, куда переходить.</summary>
    private PrintDocsLayout _layout = PrintDocsLayout.Trio;
    /// <summary>Раскладка колонок. Столбец с редактором и предпросмотром прячется либо когда список открыт через всю ширину, либо когда редактора нет вовсе.</summary>
    private void ArrangeColumns()
    {
        // In any layout but Trio, the list takes the whole width while the model is on its list
        // step or no document is chosen.
        bool narrow = _layout != PrintDocsLayout.Trio && (_m.Ui.ListStep || _m.Ui.Kind == null);
        // Preview-only is the Steps layout's second step: a document is open and the footer button
        // has switched to the sample.
        bool previewOnly = _layout == PrintDocsLayout.Steps && !narrow && _previewStep;
        ColumnDefinitions cols = _grid.ColumnDefinitions;
        // Trio: a fixed 280 list, a stretching editor at least 380 wide, and a preview sized to
        // its content (the preview panel is 300 wide).
        if (_layout == PrintDocsLayout.Trio)
        {
            cols[0].Width = new GridLength(280);
            cols[1].Width = new GridLength(1, GridUnitType.Star);
            cols[1].MinWidth = 380;
            cols[2].Width = GridLength.Auto;
        }
        else if (previewOnly)
        {
            cols[0].Width = new GridLength(0);
            cols[1].Width = new GridLength(0);
            cols[1].MinWidth = 0;
            cols[2].Width = new GridLength(1, GridUnitType.Star);
        }
        else if (narrow)
        {
            cols[0].Width = new GridLength(1, GridUnitType.Star);
            cols[1].Width = new GridLength(0);
            cols[1].MinWidth = 0;
            cols[2].Width = new GridLength(0);
        }
        else
        {
            // Editor step of the narrower layouts: in Steps the editor is alone; in any other
            // layout it shares the width with an auto-sized preview and keeps at least 320.
            bool steps = _layout == PrintDocsLayout.Steps;
            cols[0].Width = new GridLength(0);
            cols[1].Width = new GridLength(1, GridUnitType.Star);
            cols[1].MinWidth = steps ? 0 : 320;
            cols[2].Width = steps ? new GridLength(0) : GridLength.Auto;
        }
        // Visibility mirrors the widths, so hidden panes do not take focus or tab stops while
        // collapsed.
        _listScroll.IsVisible = _layout == PrintDocsLayout.Trio || narrow;
        _editScroll.IsVisible = _layout == PrintDocsLayout.Trio || (!narrow && !previewOnly);
        _prevScroll.IsVisible = _layout == PrintDocsLayout.Trio || (!narrow && _layout != PrintDocsLayout.Steps) || previewOnly;
        // The editor keeps its right gap only when the preview sits beside it; otherwise it runs
        // to the edge.
        _editScroll.Margin = new Thickness(0, 0, _prevScroll.IsVisible ? 12 : 0, 0);
    }
    /// <summary>Кнопка «назад» в шапке листа и системная «назад» — теперь спрашивают про несохранённый документ.</summary>
    public bool OnBack() { _ = CloseAskedAsync(); return true; }
    /// <summary>
    /// Detaches from the model and the window. Without this, the shared model and the window would
    /// keep calling into a closed view.
    /// </summary>
    public void OnClosed()
    {
        _m.Changed -= OnModel;
        if (_host != null) _host.SizeChanged -= OnHostSize;
    }
    private void OnModel()
    {
        // Model changes can come from background work; Avalonia controls must be touched on the UI
        // thread, so the call is re-posted there.
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(OnModel); return; }
        // While a text box is feeding the model letter by letter, only the sample is redrawn. A
        // full Render would replace the box being typed into and lose its focus and caret.
        if (_quiet) { RenderPreview(); return; }
        Render();
    }
    private async Task CloseAskedAsync()
    {
        // With unsaved edits the dialog's primary choice drops them and closes; the secondary
        // keeps the sheet open. Without edits it closes at once.
        if (_m.Ui.Dirty && !await GarvoraDialogs.ShowAsync(this, new GarvoraDialog { Title = T.DiscardTitle, Content = GarvoraDialogs.Message(T.DiscardTitle), PrimaryText = T.DiscardDrop, SecondaryText = T.DiscardKeep, IsDestructive = true, PrimaryTestId = "pos-print-docs-discard-drop", SecondaryTestId = "pos-print-docs-discard-keep" }).ConfigureAwait(true)) return;
        _shell.Close(this);
    }
    private void Render()
    {
        // Columns are arranged first so the rebuilt panes land in columns already sized for the
        // current step.
        ArrangeColumns();
        RenderList();
        RenderEditor();
        RenderPreview();
        RenderFooter();
    }
    /// <summary>Список: поиск и строки «документ на месте». Левый шаг — его и показывают в режиме двух колонок.</summary>
    private void RenderList()
    {
        // The search box is created once per list render and kept as the first child; RenderDocs
        // rebuilds only the rows under it on each keystroke.
        var col = new StackPanel();
        var search = Ux.Input("pos-print-docs-search", _w.Search, _m.Ui.Search, false, false, 0);
        search.Margin = new Thickness(0, 0, 0, 6);
        search.MinHeight = 44;
        // Typing updates the model quietly (only the sample redraws) and then rebuilds just the
        // rows, so the search box itself survives with its focus.
        search.TextChanged += (_, _) =>
        {
            // Setting the box to a value the model already holds, as the reset button does after
            // clearing the model, returns here without calling SetSearch a second time.
            if ((search.Text ?? "") == _m.Ui.Search) return;
            _quiet = true;
            // The finally clears _quiet even if SetSearch throws, so later model changes render in
            // full again.
            try { _m.SetSearch(search.Text); } finally { _quiet = false; }
            RenderDocs(col, search);
        };
        RenderDocs(col, search);
        _list.Content = Ux.Group("pos-print-docs-list", col, T.Title);
    }
    /// <summary>Накладка при пустом результате поиска: текст и кнопка сброса.</summary>
    private const string SearchEmptyId = "pos-print-docs-search-empty";
    private const string SearchResetId = "pos-print-docs-search-reset";
    private const string FeedBottomId = "pos-print-docs-feed-bottom";
    /// <summary>Только строки документов — на каждую букву поиска панель списка пересоздаётся заново.</summary>
    private void RenderDocs(StackPanel col, TextBox search)
    {
        // The panel is cleared and the same search box re-added, so the rows are always rebuilt
        // from scratch beneath it.
        col.Children.Clear();
        col.Children.Add(search);
        // A search that is only whitespace counts as no search: recent chips stay visible and the
        // empty-result overlay is not used.
        bool searching = _m.Ui.Search.Trim().Length > 0;
        // Recent documents are only offered when not searching.
        IReadOnlyList<string> recent = searching ? Array.Empty<string>() : _m.Recent();
        if (recent.Count > 0)
        {
            var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            chips.Children.Add(Ux.Caption(_w.Recent + ":  "));
            foreach (string kind in recent)
            {
                // Recent kinds that no longer have a catalogue definition are skipped.
                if (PosPrintDocsModel.Def(kind) is not { } def) continue;
                chips.Children.Add(Touch(Ux.Chip(_m.Title(def.Title), _m.Ui.Kind == kind, "pos-print-docs-recent-" + kind, () => _m.Select(kind))));
            }
            col.Children.Add(Ux.Group("pos-print-docs-recent", chips, _w.Recent));
        }
        // Sections are opened while walking the visible documents: a new titled group starts each
        // time a document's Group differs from the one before it.
        string? group = null;
        StackPanel? inner = null;
        IReadOnlyList<PrintDocDef> docs = _m.VisibleDocs();
        foreach (PrintDocDef d in docs)
        {
            if (d.Group != group)
            {
                group = d.Group;
                var section = new StackPanel { Margin = new Thickness(0, 6, 0, 4) };
                inner = section;
                section.Children.Add(Ux.Section(_m.GroupTitle(d.Group)));
                col.Children.Add(Ux.Group("pos-print-docs-group-" + d.Group, section, _m.GroupTitle(d.Group)));
            }
            string kind = d.Kind;
            // The " •" suffix marks a document overridden at the current place; the same mark
            // decides the tooltip and the caption below the row.
            string label = _m.Title(d.Title) + (_m.OverriddenHere(kind) ? " •" : "");
            ToggleButton row = Ux.ListItem(label, "pos-print-docs-doc-" + kind, () => _m.Select(kind), _m.Ui.Kind == kind);
            row.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Каждый документ — карточка: заголовок переносится словами (не больше двух строк), полное имя — в подсказке.
            row.HorizontalContentAlignment = HorizontalAlignment.Left;
            // 44 is the minimum touch height used throughout this view (see Touch).
            row.MinHeight = 44;
            row.Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 2 };
            ToolTip.SetTip(row, _m.OverriddenHere(kind) ? _m.Title(d.Title) + " — " + T.Overridden : _m.Title(d.Title));
            // The rows go into the section opened for their group above.
            inner!.Children.Add(row);
            if (_m.OverriddenHere(kind))
            {
                inner.Children.Add(Ux.Caption("  " + T.Overridden).TestId("pos-print-docs-overridden-" + kind));
            }
        }
        // Label documents come from a separate model list and always sit in one section of their
        // own after the regular groups.
        IReadOnlyList<PosPrintDocsModel.LabelDoc> labels = _m.LabelDocs();
        if (labels.Count > 0)
        {
            var section = new StackPanel { Margin = new Thickness(0, 6, 0, 4) };
            section.Children.Add(Ux.Section(_m.LabelGroupTitle()));
            foreach (PosPrintDocsModel.LabelDoc l in labels)
            {
                string kind = l.Kind;
                // Label rows call SelectLabel instead of Select; the editor then tells them apart
                // by the missing catalogue definition.
                ToggleButton row = Ux.ListItem(l.Title, "pos-print-docs-doc-" + kind, () => _m.SelectLabel(kind), _m.Ui.Kind == kind);
                row.HorizontalAlignment = HorizontalAlignment.Stretch;
                row.HorizontalContentAlignment = HorizontalAlignment.Left;
                row.MinHeight = 44;
                section.Children.Add(row);
            }
            col.Children.Add(Ux.Group("pos-print-docs-group-label", section, _m.LabelGroupTitle()));
        }
        // Nothing matched and a search is active: show the no-match text with a reset, not the
        // empty-configuration text used below.
        if (docs.Count == 0 && labels.Count == 0 && searching)
        {
            var empty = new StackPanel();
            // Нет совпадений по запросу — не «пустая конфигурация», а текст и сброс поиска.
            empty.Children.Add(Ux.Muted(_w.SearchEmpty));
            var reset = Touch(Ux.Button(_w.SearchClear, SearchResetId, () =>
            {
                // The model is cleared first; setting the box text afterwards then matches the
                // model and is ignored by the TextChanged guard.
                _m.SetSearch("");
                search.Text = "";
            }, ButtonKind.Quiet, true));
            reset.HorizontalAlignment = HorizontalAlignment.Left;
            empty.Children.Add(reset);
            col.Children.Add(Ux.Group(SearchEmptyId, empty, _w.SearchEmpty));
        }
        else if (docs.Count == 0 && labels.Count == 0) col.Children.Add(Ux.Muted(T.ListEmpty));
    }

    /// <summary>
    /// Builds the editor column: header with optional back button, level chips, own-level resets,
    /// and then either label fields or quick fields plus the optional tabs.
    /// </summary>
    private void RenderEditor()
    {
        PrintDocsUiState u = _m.Ui;
        // Шаг списка на узкой ширине и пустое состояние — одно и то же: редактора ещё нет.
        if (u.Kind == null || (PosPrintDocsModel.Def(u.Kind) == null && !_m.LabelSelected))
        {
            // Nothing selected, or a kind that is neither a catalogue document nor a selected
            // label: the editor shows the same empty text as the list.
            _editor.Content = Ux.Muted(T.ListEmpty);
            return;
        }
        var col = new StackPanel();
        PrintDocDef? def = PosPrintDocsModel.Def(u.Kind);
        // A null definition here means a label document, so its title and hint come from the label
        // lookups.
        TextBlock title = Ux.Title(def == null ? _m.LabelTitle(u.Kind) : _m.Title(def.Title));
        string hint = def == null ? _m.LabelHint(u.Kind) : _m.Title(def.Hint);
        // Компактно: «Назад» и заголовок делят одну строку, подсказка уходит во всплывающую подсказку заголовка.
        WrapPanel? headRow = _compact ? new WrapPanel() : null;
        // Outside Trio the list is not on screen beside the editor, so a back button returns to
        // the list step.
        if (_layout != PrintDocsLayout.Trio)
        {
            Button back = Touch(Ux.Button(_w.BackToList, "pos-print-docs-back", () => _m.ShowList(true), ButtonKind.Quiet, true));
            back.HorizontalAlignment = HorizontalAlignment.Left;
            if (headRow != null)
                headRow.Children.Add(back);
            else
                col.Children.Add(back);
        }
        if (headRow != null)
        {
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Margin = new Thickness(0, 0, 0, 6);
            // In compact mode the hint is only reachable as the title's tooltip and help text;
            // ToolTipSet skips it when the hint is empty.
            ToolTipSet(title, hint);
            headRow.Children.Add(title);
            col.Children.Add(headRow);
        }
        else
        {
            col.Children.Add(title);
            col.Children.Add(Ux.Muted(hint));
        }
        // A catalogue document not printed on this register gets a warning banner; label documents
        // never show it.
        if (def != null && !PosPrintDocsModel.PrintedHere(u.Kind))
            col.Children.Add(Ux.Banner(T.NotOnRegister, BannerTone.Warning));
        IReadOnlyList<PrintDocLevel> levels = _m.Levels();
        // Level chips appear only when more than one level is available; with one level there is
        // nothing to choose.
        if (levels.Count > 1)
        {
            var seg = new WrapPanel();
            if (_compact)
            {
                TextBlock levelLabel = Ux.Caption(T.Level + "  ");
                levelLabel.VerticalAlignment = VerticalAlignment.Center;
                levelLabel.Margin = new Thickness(0, 0, 0, 6);
                seg.Children.Add(levelLabel);
            }
            else
                col.Children.Add(Ux.Caption(T.Level));
            foreach (PrintDocLevel level in levels)
            {
                (string label, string id) = level switch
                {
                    PrintDocLevel.Workspace => (_m.WorkspaceName is { Length: > 0 } ws ? T.ScopeWorkspace.Replace("{name}", ws) : T.LevelWorkspace, "pos-print-docs-level-workspace"),
                    PrintDocLevel.Device => (T.LevelDevice, "pos-print-docs-level-device"),
                    _ => (T.LevelPoint, "pos-print-docs-level-point"),
                };
                // Each chip calls SetLevel; the chip matching the model's current level is drawn
                // selected.
                seg.Children.Add(Touch(Ux.Chip(label, u.Level == level, id, () => _m.SetLevel(level))));
            }
            col.Children.Add(Ux.Group("pos-print-docs-level", seg, T.Level));
        }
        // Уровни ниже, где документ задан своим телом, — перечислить со сбросом.
        OwnLevelsRow(col);
        // Label documents have their own field set and no "more" tabs, so the editor ends here for
        // them.
        if (def == null)
        {
            LabelFields(col);
            _editor.Content = Ux.Group("pos-print-docs-fields", col, _m.LabelTitle(u.Kind));
            return;
        }
        // The "main" section heading is dropped in compact mode to save height; the group still
        // carries the name for accessibility.
        var quick = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        if (!_compact) quick.Children.Add(Ux.Section(_w.Main));
        QuickFields(quick, def);
        col.Children.Add(Ux.Group("pos-print-docs-quick", quick, _w.Main));
        // The toggle flips the model's MoreOpen value; the label names the action after the click.
        Button toggle = Touch(Ux.Button(u.MoreOpen ? _w.MoreHide : _w.MoreShow, "pos-print-docs-more-toggle", () => _m.SetMoreOpen(!u.MoreOpen), ButtonKind.Tonal, true));
        toggle.HorizontalAlignment = HorizontalAlignment.Left;
        toggle.Margin = new Thickness(0, 12, 0, 6);
        // Подпись кнопки говорит, что будет после нажатия; скринридер должен слышать и то, что сейчас.
        AutomationProperties.SetHelpText(toggle, u.MoreOpen ? "open" : "closed");
        col.Children.Add(toggle);
        if (u.MoreOpen)
        {
            var tabs = new WrapPanel { Margin = new Thickness(0, 4, 0, 6) };
            // The four tab keys double as test-id suffixes; the model's Tab value is matched
            // against them.
            foreach ((string key, string name) in new[] { ("look", T.TabLook), ("blocks", T.TabBlocks), ("printer", T.TabPrinter), ("auto", T.TabAuto) })
            {
                string t = key;
                tabs.Children.Add(Touch(Ux.Chip(name, u.Tab == key, "pos-print-docs-tab-" + key, () => _m.SetTab(t))));
            }
            col.Children.Add(tabs);
            var panel = new StackPanel();
            // Any unknown tab value falls back to the look tab.
            switch (u.Tab)
            {
                case "blocks": BlocksTab(panel, def); break;
                case "printer": PrinterTab(panel, def); break;
                case "auto": AutoTab(panel, def); break;
                default: LookTab(panel, def); break;
            }
            // A tab whose fields all depend on features this document lacks would be blank, so it
            // gets a short explanatory text.
            if (panel.Children.Count == 0) panel.Children.Add(Ux.Muted(_w.MoreEmpty));
            col.Children.Add(panel);
        }
        _editor.Content = Ux.Group("pos-print-docs-fields", col, _m.Title(def.Title));
    }
    /// <summary>
    /// Уровни, на которых документ задан своим телом, — перечислить их со сбросом или ничего не говорить.
    /// </summary>
    private void OwnLevelsRow(StackPanel col)
    {
        // Each entry is a level where the document carries its own body; with none, the row is
        // omitted entirely.
        IReadOnlyList<PosPrintDocsModel.OwnLevel> own = _m.OwnLevels();
        if (own.Count == 0) return;
        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        TextBlock head = Ux.Caption(_w.OwnLevels + "  ");
        head.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(head);
        foreach (PosPrintDocsModel.OwnLevel lv in own)
        {
            // Device levels read "here" for this device or the level name plus the device id; all
            // other levels are shown as the workspace template filled with the level's name.
            TextBlock where = Ux.Text(lv.Level == PrintDocLevel.Device ? lv.Here ? _w.OwnHere : T.LevelDevice + " " + lv.Id : T.ScopeWorkspace.Replace("{name}", lv.Name), "Garvora.Text.Body", null, false, false);
            where.VerticalAlignment = VerticalAlignment.Center;
            where.Margin = new Thickness(0, 0, 6, 6);
            row.Children.Add(where);
            // Each reset runs asynchronously in the model and is disabled while the model is busy.
            row.Children.Add(Touch(Ux.Button("↺ " + T.Reset, "pos-print-docs-own-reset-" + lv.Key, () => _ = _m.ResetOwnAsync(lv), ButtonKind.Quiet, !_m.Ui.Busy)));
        }
        col.Children.Add(Ux.Group("pos-print-docs-own-levels", row, _w.OwnLevels));
    }
    /// <summary>Основное: только то, чем управляют ежедневно. Остальное — на закладках.</summary>
    private void QuickFields(StackPanel col, PrintDocDef def)
    {
        // Without an effective (resolved) document there is nothing to show, so the section stays
        // empty.
        PrintDocEffective? eff = _m.Effective();
        if (eff == null) return;
        // Each field appears only when the catalogue definition lists it via Has.
        if (def.Has("enabled"))
        {
            col.Children.Add(FieldHead(T.Enabled, "enabled"));
            // The chip passes the opposite of the value seen at render time; the next render
            // rebuilds it from the model, so each click flips the setting once.
            col.Children.Add(Touch(Ux.Chip(T.Enabled, eff.Enabled, "pos-print-docs-enabled", () => _m.SetEnabled(!eff.Enabled))));
        }
        if (def.Has("font"))
        {
            col.Children.Add(FieldHead(T.FontSize, "font.size"));
            col.Children.Add(FontSizeStepper());
            col.Children.Add(Ux.Caption(_m.FontSizeHint).TestId("pos-print-docs-font-size-hint"));
        }
        if (def.Has("itemsSize"))
        {
            col.Children.Add(FieldHead(T.ItemsSize, "font.items"));
            // Item size offers three fixed keys; the chip whose key equals the effective value is
            // drawn selected.
            col.Children.Add(Choice("pos-print-docs-items-size", T.ItemsSize,
                (T.SizeNormal, eff.Font.Items == "normal", () => _m.SetItemsSize("normal")),
                (T.SizeLarge, eff.Font.Items == "large", () => _m.SetItemsSize("large")),
                (T.SizeXl, eff.Font.Items == "xl", () => _m.SetItemsSize("xl"))));
        }
        // Printer choice and sheet fields sit in the main section, not on a tab, whatever the
        // document.
        PrinterField(col, def, eff);
        SheetFields(col);
        if (def.Has("header") || def.Has("footer"))
        {
            // Only documents in the pos and delivery groups can have header and footer text per
            // order channel.
            if (def.Group is "pos" or "delivery")
            {
                col.Children.Add(Ux.Caption(T.Channel));
                string? ch = _m.Ui.Channel;
                col.Children.Add(Choice("pos-print-docs-channel", T.Channel,
                    (T.ChannelAll, ch == null, () => _m.SetChannel(null)),
                    (T.ChannelHall, ch == "dine-in", () => _m.SetChannel("dine-in")),
                    (T.ChannelTakeaway, ch == "pickup", () => _m.SetChannel("pickup")),
                    (T.ChannelDelivery, ch == "delivery", () => _m.SetChannel("delivery")),
                    (T.ChannelAggregator, ch == "aggregator", () => _m.SetChannel("aggregator"))));
            }
            // With a channel chosen, the header and footer paths become channel-scoped: for
            // example "pickup" gives "byChannel.pickup.header", so source labels and resets refer
            // to that channel's text.
            string prefix = _m.Ui.Channel is { } c ? "byChannel." + c + "." : "";
            if (def.Has("header")) TextField(col, false, T.Header, T.HeaderHint, prefix + "header", "pos-print-docs-header", eff);
            if (def.Has("footer")) TextField(col, true, T.Footer, T.FooterHint, prefix + "footer", "pos-print-docs-footer", eff);
        }
        if (def.Has("copies"))
        {
            col.Children.Add(FieldHead(T.Copies, "copies"));
            // Copy counts come from the catalogue's limits: with a minimum of 1 and a maximum of 3
            // the loop draws chips 1, 2 and 3, inclusive at both ends.
            PrintDocsLimits lim = PosPrintDocCatalog.Current.Limits;
            var choices = new WrapPanel();
            for (int i = lim.CopiesMin; i <= lim.CopiesMax; i++)
            {
                // The loop variable is copied so each chip's click keeps its own number.
                int n = i;
                choices.Children.Add(Touch(Ux.Chip(i.ToString(System.Globalization.CultureInfo.InvariantCulture), eff.Copies == i, $"pos-print-docs-copies-{i}", () => _m.SetCopies(n))));
            }
            col.Children.Add(Ux.Group("pos-print-docs-copies", choices, T.Copies));
        }
        if (def.Has("images"))
        {
            // The top image defaults to "none" when the effective value is null; uploading also
            // replaces the top image.
            ImageField(col, bottom: false, eff.Images.Top ?? "none", "pos-print-docs-image-top");
            Button upload = Ux.Button("⬆ " + T.ImageUpload, "pos-print-docs-image-upload", () => _ = UploadAsync(), ButtonKind.Tonal, true);
            upload.HorizontalAlignment = HorizontalAlignment.Left;
            col.Children.Add(Touch(upload));
        }
        // Auto-print events are listed only when the definition both has the field and names at
        // least one event.
        if (def.Has("auto") && def.Auto.Count > 0)
        {
            col.Children.Add(FieldHead(T.AutoHint, "auto"));
            foreach (string ev in def.Auto)
            {
                string e = ev;
                // Whether the event is on is read at render time; the click asks for the opposite.
                bool on = eff.AutoOn.Contains(ev);
                col.Children.Add(Touch(Ux.Chip(_m.EventTitle(ev), on, "pos-print-docs-auto-" + ev, () => _m.SetAuto(e, !on))));
            }
        }
    }
    // ---------- сопроводительный лист: размер, поля, реквизиты, печатающий ----------
    private void SheetFields(StackPanel col)
    {
        // The tape-or-sheet choice is shown first; the sheet-specific fields below only appear
        // when the model says the sheet is in use.
        if (!_m.SheetChoiceShown) return;
        SheetHead(col, _m.SheetText("paper"), "paper");
        string paper = _m.PaperChoice;
        col.Children.Add(Choice("pos-print-docs-paper-choice", _m.SheetText("paper"),
            (_m.SheetText("paper.tape"), paper == "tape", () => _m.SetPaperChoice("tape")),
            (_m.SheetText("paper.sheet"), paper == "sheet", () => _m.SetPaperChoice("sheet"))));
        if (!_m.SheetShown) return;
        var group = new StackPanel();
        SheetHead(group, _m.SheetText("size"), "sheet.size");
        // The size is read from the JSON node as text; anything other than a JSON value leaves no
        // size chip selected.
        string? size = _m.SheetValue("size") is System.Text.Json.Nodes.JsonValue sv ? sv.ToString() : null;
        group.Children.Add(Choice("pos-print-docs-sheet-size", _m.SheetText("size"),
            PosPrintDocsModel.SheetEnum("size").Select(v => (v, size == v, new Action(() => _m.SetSheetField("size", v)))).ToArray()));
        SheetHead(group, _m.SheetText("orientation"), "sheet.orientation");
        // Orientation counts as "portrait" while no value is set.
        string orientation = _m.SheetValue("orientation") is System.Text.Json.Nodes.JsonValue ov ? ov.ToString() : "portrait";
        group.Children.Add(Choice("pos-print-docs-sheet-orientation", _m.SheetText("orientation"),
            PosPrintDocsModel.SheetEnum("orientation").Select(v => (_m.SheetText("orientation." + v), orientation == v, new Action(() => _m.SetSheetField("orientation", v)))).ToArray()));
        SheetHead(group, _m.SheetText("margins"), "sheet.margins");
        // Margins are a JSON object keyed by edge; a missing object or edge leaves the box empty.
        System.Text.Json.Nodes.JsonObject? margins = _m.SheetValue("margins") as System.Text.Json.Nodes.JsonObject;
        var row = new WrapPanel();
        foreach (string edge in new[] { "top", "right", "bottom", "left" })
        {
            string e = edge;
            System.Text.Json.Nodes.JsonValue? v = margins?[edge] as System.Text.Json.Nodes.JsonValue;
            int? cur = null;
            if (v != null)
            {
                // Integer margins are taken as they are and fractional ones are rounded to the
                // nearest whole number, so 12.6 is shown as 13.
                if (v.TryGetValue<int>(out int i)) cur = i;
                else if (v.TryGetValue<double>(out double d)) cur = (int)Math.Round(d);
            }
            // Each edge has its own number box; clearing a box sends null, which removes that
            // margin.
            TextBox box = Number("pos-print-docs-sheet-margin-" + edge, _m.SheetText("margins") + " · " + edge, cur, n => _m.SetSheetMargin(e, n));
            box.Margin = new Thickness(0, 0, 8, 0);
            box.MaxWidth = 90;
            row.Children.Add(box);
        }
        group.Children.Add(row);
        foreach (string flag in new[] { "logo", "requisites" })
        {
            string f = flag;
            SheetHead(group, _m.SheetText(flag), "sheet." + flag);
            // Logo and requisites are read from the draft, not the effective value: no boolean in
            // the draft means "as the level above", the first of the three choices.
            bool? tri = _m.SheetDraftValue(flag) is System.Text.Json.Nodes.JsonValue dv && dv.TryGetValue<bool>(out bool b) ? b : null;
            group.Children.Add(TriState("pos-print-docs-sheet-" + flag, _m.SheetText(flag), tri, x => _m.SetSheetField(f, x == null ? null : System.Text.Json.Nodes.JsonValue.Create(x.Value))));
        }
        SheetHead(group, _m.SheetText("printer"), "sheet.printer");
        // The sheet printer mode is read from a nested "mode" value and defaults to "browser"; the
        // three modes offered are fixed here.
        string mode = _m.SheetValue("printer")?["mode"] is System.Text.Json.Nodes.JsonValue pm ? pm.ToString() : "browser";
        group.Children.Add(Choice("pos-print-docs-sheet-printer", _m.SheetText("printer"), new[] { "browser", "role", "ask" }.Select(v => (_m.SheetText("printer." + v), mode == v, new Action(() => _m.SetSheetPrinter(v)))).ToArray()));
        col.Children.Add(Ux.Group("pos-print-docs-sheet", group, _m.SheetText("paper.sheet")));
    }
    /// <summary>Этикеточные поля: размер, ориентация, размер текста, счётчик, вывод, копии и «что печатать».</summary>
    private void LabelFields(StackPanel col)
    {
        // Label documents use one "main" group for size, enums and copies, then an optional group
        // for which fields to print.
        var group = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        group.Children.Add(Ux.Section(_w.Main));
        LabelHead(group, _m.LabelWord("width") + " × " + _m.LabelWord("height"), "label.width");
        var (w, h) = _m.LabelEffectiveSize();
        IReadOnlyList<(string, double, double)> presets = _m.LabelSizes();
        // The size counts as custom when no preset matches both width and height exactly; then no
        // preset chip is selected and a caption shows the actual size.
        bool custom = !presets.Any(s => s.Item2 == w && s.Item3 == h);
        group.Children.Add(Choice("pos-print-docs-label-size", _m.LabelWord("width"),
            presets.Select(s => (s.Item1.Replace("x", "×") + " mm", !custom && s.Item2 == w && s.Item3 == h, new Action(() => _m.SetLabelSize(s.Item1)))).ToArray()));
        if (custom) group.Children.Add(Ux.Caption(_m.LabelWord("sizeCustom") + $": {w}×{h} mm").TestId("pos-print-docs-label-size-custom"));
        foreach (string e in new[] { "orientation", "textSize", "count", "output" })
        {
            IReadOnlyList<string> values = _m.LabelEnum(e);
            // An enum with fewer than two values offers no choice, so its heading and chips are
            // skipped.
            if (values.Count < 2) continue;
            string name = e;
            string cur = _m.LabelEffective(e);
            LabelHead(group, _m.LabelWord(e), "label." + e);
            group.Children.Add(Choice("pos-print-docs-label-" + e, _m.LabelWord(e),
                values.Select(v => (_m.LabelOptionWord(name, v), cur == v, new Action(() => _m.SetLabelEnum(name, v)))).ToArray()));
        }
        // When the label lookup hands back the bare key "copies", the general copies word is used
        // as the heading instead.
        LabelHead(group, _m.LabelWord("copies") == "copies" ? T.Copies : _m.LabelWord("copies"), "copies");
        // Copies may be stored as an integer or a fractional number; the fraction is cut off, not
        // rounded, so 2.9 becomes 2. Anything else leaves the box empty.
        int? copies = _m.LabelCommon("copies") is System.Text.Json.Nodes.JsonValue nv
            ? nv.TryGetValue<int>(out int n) ? n : nv.TryGetValue<double>(out double de) ? (int)de : null
            : null;
        group.Children.Add(Number("pos-print-docs-label-copies", T.Copies, copies, v => _m.SetLabelCopies(v)));
        col.Children.Add(Ux.Group("pos-print-docs-quick", group, _w.Main));
        IReadOnlyList<string> fields = _m.LabelContent();
        // With no printable fields listed, the label editor ends after the main group.
        if (fields.Count == 0) return;
        var more = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        LabelHead(more, _m.LabelWord("fields"), "label.fields");
        var row = new WrapPanel();
        foreach (string f in fields)
        {
            string key = f;
            // Each field chip flips the state read at render time.
            bool on = _m.LabelFieldOn(f);
            row.Children.Add(Touch(Ux.Chip(_m.LabelWord(f), on, "pos-print-docs-label-field-" + f, () => _m.SetLabelField(key, !on))));
        }
        more.Children.Add(row);
        col.Children.Add(Ux.Group("pos-print-docs-label-fields", more, _m.LabelWord("fields")));
    }
    private void LabelHead(StackPanel col, string label, string path)
    {
        // Same heading shape as FieldHead, but the source label comes from the label-specific
        // lookup and there is no reset button.
        var head = new WrapPanel { Margin = new Thickness(0, 8, 0, 2) };
        head.Children.Add(Ux.Section(label));
        TextBlock from = Ux.Caption("  · " + _m.SourceLabel(_m.LabelSource(path))).TestId("pos-print-docs-source-" + path);
        from.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(from);
        col.Children.Add(head);
    }
    private void SheetHead(StackPanel col, string label, string path)
    {
        // Sheet variant of the heading: the source is looked up by sheet path, and there is no
        // reset button either.
        var head = new WrapPanel { Margin = new Thickness(0, 8, 0, 2) };
        head.Children.Add(Ux.Section(label));
        TextBlock from = Ux.Caption("  · " + _m.SourceLabel(_m.SheetSource(path))).TestId("pos-print-docs-source-" + path);
        from.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(from);
        col.Children.Add(head);
    }
    /// <summary>«Как на уровне выше / включено / выключено».</summary>
    private UserControl TriState(string testId, string name, bool? value, Action<bool?> set)
        => Choice(testId, name,
            (_w.Today, !value.HasValue, () => set(null)),
            (_w.On, value == true, () => set(true)),
            (_w.Off, value == false, () => set(false)));
    /// <summary>Очищаемое число: поле без числа убирает значение.</summary>
    private TextBox Number(string testId, string name, int? value, Action<int?> set)
    {
        // The box starts with the invariant-culture number, or empty for null.
        TextBox box = Ux.Input(testId, name, value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", true, false, 0);
        box.MaxWidth = 160;
        box.HorizontalAlignment = HorizontalAlignment.Left;
        box.MinHeight = 44;
        // The committed text is tracked in a local, so a focus change without an edit does not
        // call the setter.
        string shown = box.Text;
        // The value is committed on focus loss or Enter, never on each keystroke, so typing does
        // not trigger a model change and re-render mid-number.
        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        void Commit()
        {
            // Unchanged text is ignored; Enter followed by focus loss therefore commits only once.
            if (box.Text == shown) return;
            shown = box.Text;
            set(int.TryParse((box.Text ?? "").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : null);
        }
        return box;
    }
    /// <summary>
    /// Touch-sizing helper: raises the minimum height to 44 without lowering a larger one, and
    /// replaces the margin with a fixed right and bottom gap.
    /// </summary>
    private static T2 Touch<T2>(T2 c) where T2 : Control
    {
        c.MinHeight = Math.Max(c.MinHeight, 44);
        c.Margin = new Thickness(0, 0, 6, 6);
        return c;
    }
    /// <summary>
    /// Заголовок раздела и источник: «своё / унаследованное / по умолчанию» написано, а не обозначено цветом и не
    /// угадано по тому, переопределён ли документ целиком. Рядом сброс поля на этом уровне.
    /// </summary>
    private Control FieldHead(string label, string path)
    {
        var head = new WrapPanel { Margin = new Thickness(0, 8, 0, 2) };
        head.Children.Add(Ux.Section(label));
        // The source is the model's word for where this field's value comes from, shown in text
        // next to the heading.
        string source = _m.Source(path);
        TextBlock from = Ux.Caption("  · " + _m.SourceLabel(source)).TestId("pos-print-docs-source-" + path);
        from.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(from);
        // The reset button appears only when the field is set at the current level; resetting
        // removes the value there and the field inherits again.
        if (_m.SetHere(path))
        {
            Button reset = Ux.Button("↺", "pos-print-docs-field-reset-" + path, () => _m.ResetField(path), ButtonKind.Quiet, true);
            ToolTip.SetTip(reset, T.FieldReset);
            AutomationProperties.SetName(reset, T.FieldReset);
            reset.Margin = new Thickness(8, 0, 0, 0);
            // The reset button shows only a glyph, so its name and tooltip carry the meaning, and
            // its width is raised to the touch minimum.
            reset.MinWidth = 44;
            head.Children.Add(reset);
        }
        return head;
    }

    /// <summary>
    /// Wraps a segmented control: each option is text, a selected flag and a click action, and
    /// every segment inside is enlarged through Touch.
    /// </summary>
    private UserControl Choice(string testId, string name, params IReadOnlyList<(string Text, bool Checked, Action Click)> options)
    {
        UserControl c = Ux.Segmented(testId, name, options);
        c.Margin = new Thickness(0, 0, 0, 4);
        // Segments are touch-sized only when the segmented control's content is a panel; otherwise
        // they are left as built.
        if (c.Content is Panel p)
            foreach (Control child in p.Children.OfType<Control>()) Touch(child);
        return c;
    }
    /// <summary>«Размер текста» полем и двумя кнопками, не сегментом: шагов много, и подсказка под полем
    /// называет размер в миллиметрах — его надо видеть возле того, что он значит.</summary>
    private UserControl FontSizeStepper()
    {
        Button Step(string glyph, string name, string testId, int delta)
        {
            // Each step button is enabled only when the model can move the font size in that
            // direction, so the ends of the range disable the matching button.
            Button b = Touch(Ux.Button(glyph, testId, () => _m.StepFontSize(delta), ButtonKind.Normal, _m.CanStepFontSize(delta)));
            ToolTip.SetTip(b, name);
            AutomationProperties.SetName(b, name);
            b.MinWidth = 44;
            return b;
        }
        // The middle text shows the model's label for the current size, while the raw value goes
        // into Tag and the accessible help text.
        TextBlock value = Ux.Text(_m.FontSizeLabel, "Garvora.Text.Body", null, true, false).TestId("pos-print-docs-font-size-value");
        value.MinWidth = 140;
        value.TextAlignment = TextAlignment.Center;
        value.VerticalAlignment = VerticalAlignment.Center;
        value.Margin = new Thickness(0, 0, 6, 6);
        // Tag holds the raw font-size value next to the human label.
        value.Tag = _m.FontSizeValue;
        AutomationProperties.SetHelpText(value, _m.FontSizeValue);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Step("−", T.FontSizeLess, "pos-print-docs-font-size-less", -1));
        row.Children.Add(value);
        row.Children.Add(Step("+", T.FontSizeMore, "pos-print-docs-font-size-more", +1));
        // Обёртка сама фокус не берёт: таб идёт прямо по кнопкам.
        var host = new UserControl { Content = row, IsTabStop = false, Focusable = false, Margin = new Thickness(0, 0, 0, 4) };
        // The automation id and name sit on the wrapper, so the stepper is found as one control
        // although it never takes focus itself.
        AutomationProperties.SetAutomationId(host, "pos-print-docs-font-size");
        AutomationProperties.SetName(host, T.FontSize);
        return host;
    }
    // ---------- «Вид» ----------
    private void LookTab(StackPanel col, PrintDocDef def)
    {
        // Like the quick section, the look tab is empty when no effective document is available.
        PrintDocEffective? eff = _m.Effective();
        if (eff == null) return;
        if (def.Has("font"))
        {
            col.Children.Add(FieldHead(T.FontFace, "font.face"));
            // Two font faces, keyed "a" and "b"; the chip matching the effective face is selected.
            col.Children.Add(Choice("pos-print-docs-font-face", T.FontFace,
                (T.FontA, eff.Font.Face == "a", () => _m.SetFontFace("a")),
                (T.FontB, eff.Font.Face == "b", () => _m.SetFontFace("b"))));
        }
        if (def.Has("rotate"))
        {
            col.Children.Add(FieldHead(T.Rotate, "rotate"));
            // Rotation is on only at exactly 90; clicking sends true when the current value is
            // anything else and false when it is 90.
            col.Children.Add(Touch(Ux.Chip(T.Rotate, eff.Rotate == 90, "pos-print-docs-rotate", () => _m.SetRotate(!(eff.Rotate == 90)))));
            col.Children.Add(Ux.Caption(T.RotateHint));
        }
        if (def.Has("fontParts"))
        {
            // Размер по частям документа: «как текст» или свой шаг.
            var stack = new StackPanel();
            // Each part of the document gets its own size row; "as text" stores null so the part
            // follows the main text size.
            foreach (string p in PrintDocFont.PartNames)
            {
                string part = p;
                stack.Children.Add(FieldHead(_w.Part(p), "font.parts." + p));
                // The part's current value is compared with each size step key; null selects the
                // "as text" chip.
                string? cur = _m.FontPartValue(p);
                var opts = new List<(string, bool, Action)> { (_w.PartAsText, cur == null, () => _m.SetFontPart(part, null)) };
                foreach (string size in PosPrintDocsModel.FontSizeSteps)
                {
                    string s = size;
                    opts.Add((SizeLabel(size), cur == size, () => _m.SetFontPart(part, s)));
                }
                stack.Children.Add(Choice("pos-print-docs-font-part-" + p, _w.Part(p), opts.ToArray()));
            }
            col.Children.Add(Ux.Section(_w.FontParts));
            col.Children.Add(Ux.Group("pos-print-docs-font-parts", stack, _w.FontParts));
        }
        if (def.Has("lang"))
        {
            col.Children.Add(FieldHead(T.LangPrimary, "lang.primary"));
            col.Children.Add(Choice("pos-print-docs-lang-primary", T.LangPrimary,
                (T.LangLocation, eff.Lang.Primary == "location", () => _m.SetLang(false, "location")),
                (T.LangUi, eff.Lang.Primary == "ui", () => _m.SetLang(false, "ui"))));
            col.Children.Add(FieldHead(T.LangSecond, "lang.second"));
            col.Children.Add(Choice("pos-print-docs-lang-second", T.LangSecond,
                (T.LangGuest, eff.Lang.Second == "guest", () => _m.SetLang(true, "guest")),
                (T.LangNone, eff.Lang.Second == "none", () => _m.SetLang(true, "none"))));
        }
        // Only the bottom image lives on this tab; the top one is in the main section next to the
        // upload button.
        if (def.Has("images")) ImageField(col, bottom: true, eff.Images.Bottom ?? "none", "pos-print-docs-image-bottom");
        // Fields checked with HasV2 come from the v2 catalogue; fields checked with def.Has come
        // from the document definition.
        if (_m.HasV2("feedTop"))
        {
            col.Children.Add(FieldHead(_m.V2FieldTitle("feedTop"), "feedTop"));
            col.Children.Add(Number("pos-print-docs-feed-top", _m.V2FieldTitle("feedTop"), eff.V2Fields.FeedTop, n => _m.SetFeedTop(n)));
        }
        if (def.Has("feedBottom"))
        {
            col.Children.Add(FieldHead(_w.FeedBottom, "feedBottom"));
            // Feed lines at the bottom use the same clearable number box, so an empty box removes
            // the value.
            col.Children.Add(Number(FeedBottomId, _w.FeedBottom, eff.FeedBottom, n => _m.SetFeedBottom(n)));
        }
        if (_m.HasV2("markup"))
        {
            col.Children.Add(FieldHead(_m.V2FieldTitle("markup"), "markup"));
            // Markup is three-state: inherit, on or off. The caption lists the markup tags the
            // text may contain.
            col.Children.Add(TriState("pos-print-docs-markup", _m.V2FieldTitle("markup"), eff.V2Fields.Markup, v => _m.SetMarkup(v)));
            col.Children.Add(Ux.Caption("[c] [l] [r] [b] [2] [line]"));
        }
        if (_m.HasV2("codes")) CodesField(col);
        // Пресеты: подсказка кнопки перечисляет поля, которые пресет задаёт.
        IReadOnlyList<PosPrintDocsModel.Preset> presets = _m.Presets();
        if (presets.Count > 0)
        {
            var stack = new WrapPanel();
            foreach (PosPrintDocsModel.Preset p in presets)
            {
                string id = p.Id;
                Button b = Touch(Ux.Button(_w.PresetApply + ": " + p.Title, "pos-print-docs-preset-" + id, () => _m.ApplyPreset(id), ButtonKind.Tonal, true));
                ToolTip.SetTip(b, string.Join(", ", p.Fields));
                stack.Children.Add(b);
            }
            col.Children.Add(Ux.Section(_w.Presets));
            col.Children.Add(Ux.Group("pos-print-docs-presets", stack, _w.Presets));
        }
    }
    /// <summary>Название шага размера по ключу каталога.</summary>
    private string SizeLabel(string size) => size switch
    {
        "small" => T.SizeSmall,
        "large" => T.SizeLarge,
        "xl" => T.SizeXl,
        _ => T.SizeNormal,
    };
    /// <summary>Список графических кодов. Карточки — по одной на код, под ними «+ добавить». Предел числа кодов и длину полей держит каталог.</summary>
    private void CodesField(StackPanel col)
    {
        // Codes are edited by index: every change goes through EditCode with the card's position
        // and a record copy that changes one property.
        col.Children.Add(FieldHead(_m.V2FieldTitle("codes"), "codes"));
        var list = new StackPanel();
        IReadOnlyList<PrintCode> codes = _m.Codes();
        PrintDocsV2Catalog v2 = PosPrintDocCatalog.Current.V2;
        for (int i = 0; i < codes.Count; i++)
        {
            // The index is copied per card so each closure keeps its own position.
            int n = i;
            PrintCode c = codes[i];
            var card = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
            // Kind chips come from the v2 catalogue's code kinds; the current kind is the selected
            // chip.
            List<(string, bool, Action)> kinds = v2.CodeKind.Select(k => (_m.CodeKindTitle(k), c.Kind == k, new Action(() => _m.EditCode(n, x => x with { Kind = k })))).ToList();
            card.Children.Add(Choice("pos-print-docs-code-kind-" + n, _m.V2FieldTitle("codes"), kinds.ToArray()));
            // The value box has a maximum length taken from the catalogue (CodeValueChars).
            TextBox value = Ux.Input("pos-print-docs-code-value-" + n, _w.CodeValue, c.Value, false, false, v2.CodeValueChars);
            value.MinHeight = 44;
            string shownValue = c.Value;
            // The value is committed on focus loss and only when it changed, so tabbing through a
            // card without edits does not rewrite the code.
            value.LostFocus += (_, _) => { if (value.Text == shownValue) return; shownValue = value.Text; _m.EditCode(n, x => x with { Value = value.Text ?? "" }); };
            card.Children.Add(value);
            // The caption lists the variables a code value may use, each shown in braces with its
            // description.
            card.Children.Add(Ux.Caption(_w.CodeVars + " " + string.Join(", ", _m.CodeVars().Select(v => "{" + v.Item1 + "} — " + v.Item2))));
            card.Children.Add(Choice("pos-print-docs-code-place-" + n, _w.CodeValue,
                new[] { "top", "bottom" }.Select(pl => (_m.V2EnumText("codePlace." + pl), c.Place == pl, new Action(() => _m.EditCode(n, x => x with { Place = pl })))).ToArray()));
            TextBox caption = Ux.Input("pos-print-docs-code-caption-" + n, _w.CodeCaption, c.Caption ?? "", false, false, v2.CodeCaptionChars);
            caption.MinHeight = 44;
            // A missing caption is treated as empty both for display and for the change check.
            string shownCaption = c.Caption ?? "";
            caption.LostFocus += (_, _) => { if (caption.Text == shownCaption) return; shownCaption = caption.Text; _m.EditCode(n, x => x with { Caption = caption.Text ?? "" }); };
            card.Children.Add(caption);
            // A code without a size shows "m" as selected, and one without alignment shows
            // "center"; these are display defaults only and nothing is written until a chip is
            // clicked.
            card.Children.Add(Choice("pos-print-docs-code-size-" + n, _w.CodeValue, v2.CodeSize.Select(sz => (_m.V2EnumText("codeSize." + sz), (c.Size ?? "m") == sz, new Action(() => _m.EditCode(n, x => x with { Size = sz })))).ToArray()));
            card.Children.Add(Choice("pos-print-docs-code-align-" + n, _w.CodeValue, v2.Align.Select(al => (_m.V2EnumText("align." + al), (c.Align ?? "center") == al, new Action(() => _m.EditCode(n, x => x with { Align = al })))).ToArray()));
            // A per-code error is shown on its card; the footer also blocks saving while any code
            // has an error.
            string? error = PosPrintDocsModel.CodeError(c);
            if (error != null) card.Children.Add(Ux.Banner(_w.CodeError.Replace("{reason}", error), BannerTone.Error, "pos-print-docs-code-error-" + n));
            // Removing uses the card index; the list re-renders after the model changes, so
            // indices are rebuilt each time.
            Button remove = Touch(Ux.Button("✕ " + _w.CodeRemove, "pos-print-docs-code-remove-" + n, () => _m.RemoveCode(n), ButtonKind.Quiet, true));
            remove.HorizontalAlignment = HorizontalAlignment.Left;
            card.Children.Add(remove);
            list.Children.Add(Ux.Group($"pos-print-docs-code-{n}", card, _m.CodeKindTitle(c.Kind)));
        }
        // The add row disappears once the number of codes reaches the catalogue's maximum.
        if (codes.Count < v2.CodesMax)
        {
            var add = new WrapPanel();
            add.Children.Add(Ux.Caption(_w.CodeAdd + "  "));
            // Each add button starts a new code from one of the model's presets, identified by its
            // id.
            foreach ((string pid, string title) in _m.CodePresets()) add.Children.Add(Touch(Ux.Button(title, "pos-print-docs-code-add-" + pid, () => _m.AddCode(pid), ButtonKind.Tonal, true)));
            list.Children.Add(Ux.Group("pos-print-docs-code-add", add, _w.CodeAdd));
        }
        col.Children.Add(Ux.Group("pos-print-docs-codes", list, _m.V2FieldTitle("codes")));
    }
    private void TextField(StackPanel col, bool footer, string label, string hint, string path, string testId, PrintDocEffective eff)
    {
        col.Children.Add(FieldHead(label, path));
        (IReadOnlyList<string> top, IReadOnlyList<string> bottom) = PosPrintDocResolver.Texts(eff, _m.Ui.Channel);
        // The draft text wins; otherwise the resolved lines are joined with newlines, so a
        // two-line footer shows as two lines in the box.
        string shown = _m.DraftText(footer) ?? string.Join("\n", footer ? bottom : top);
        TextBox box = Ux.Input(testId, label, shown, false, false, 0);
        box.AcceptsReturn = true;
        box.TextWrapping = TextWrapping.Wrap;
        box.MinHeight = 72;
        // The box refuses input beyond the catalogue's text limit.
        box.MaxLength = PosPrintDocCatalog.Current.Limits.TextChars;
        ScrollViewer.SetVerticalScrollBarVisibility(box, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        // The snapshot holds the text last sent to the model; identical text, such as the box's
        // own initial value, is not sent again.
        string snapshot = shown;
        box.TextChanged += (_, _) =>
        {
            string now = box.Text ?? "";
            if (now == snapshot) return;
            snapshot = now;
            // Quiet mode keeps OnModel from rebuilding the editor while the user types, so only
            // the sample follows each keystroke.
            _quiet = true;
            try { _m.SetText(footer, now); } finally { _quiet = false; }
        };
        col.Children.Add(box);
        col.Children.Add(Ux.Caption(hint));
    }
    private void ImageField(StackPanel col, bool bottom, string current, string testId)
    {
        // The path used for the source label and reset depends on which image slot this is.
        string who = bottom ? "images.bottom" : "images.top";
        col.Children.Add(FieldHead(bottom ? T.ImageBottom : T.ImageTop, who));
        var opts = new List<(string, bool, Action)> { (T.ImageNone, current == "none", () => _m.SetImage(bottom, "none")) };
        // The logo option is offered only for the top image and only when a logo exists.
        if (!bottom && _m.HasLogo) opts.Add((T.ImageLogo, current == "logo", () => _m.SetImage(false, "logo")));
        // Uploaded images follow; their id is what gets stored and compared with the current
        // value.
        foreach ((string id, string name) in _m.Images()) { string r = id; opts.Add((name, current == id, () => _m.SetImage(bottom, r))); }
        col.Children.Add(Choice(testId, bottom ? T.ImageBottom : T.ImageTop, opts.ToArray()));
        // The remove button only appears for uploaded images; "none" and "logo" have nothing to
        // remove.
        if (current != "none" && current != "logo")
        {
            Button remove = Ux.Button("✕ " + T.ImageRemove, bottom ? "pos-print-docs-image-remove" : "pos-print-docs-image-remove-top", () => _m.SetImage(bottom, "none"), ButtonKind.Quiet, true);
            remove.HorizontalAlignment = HorizontalAlignment.Left;
            col.Children.Add(Touch(remove));
        }
    }
    internal async Task UploadAsync()
    {
        // A cancelled or unavailable picker returns null and the upload ends quietly.
        string? file = await PickImageAsync().ConfigureAwait(true);
        if (file == null) return;
        (int W, int H, byte[] Gray)? gray = null;
        try { gray = Gray(file); }
        catch (Exception e) when (e is IOException or NotSupportedException or ArgumentException or UnauthorizedAccessException) { gray = null; }
        if (gray is not { } g) { _shell.Session.ShowFlash(T.ImageFailed); return; }
        string? replacing = _m.Effective()?.Images.Top;
        // An upload replaces the current top image when one other than "none" is set, and the
        // model is told so.
        bool replace = replacing != null && replacing != "none";
        // Only the file name, not the full path, is passed along with the grey pixels and their
        // size.
        await _m.PutImageAsync(g.W, g.H, g.Gray, Path.GetFileName(file), replace).ConfigureAwait(true);
    }
    private async Task<string?> PickImageAsync()
    {
        // The override, when set, decides the path alone.
        if (PickImageOverride is { } pick) return await pick().ConfigureAwait(true);
        IStorageProvider? provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        // A platform without an open-file picker gives no file, and the upload ends as if
        // cancelled.
        if (provider is not { CanOpen: true }) return null;
        IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("PNG, JPEG, BMP, GIF, WebP")
            { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp"] }, FilePickerFileTypes.All],
        }).ConfigureAwait(true);
        if (files.Count == 0) return null;
        // Files with a local path are read in place.
        string? local = files[0].TryGetLocalPath();
        if (local != null) return local;
        // Files without a local path are copied into a new temp file whose random name keeps the
        // original extension, so the decoder still sees the image type.
        string tmp = Path.Combine(Path.GetTempPath(), "garvora-pos-image-" + Guid.NewGuid().ToString("N") + Path.GetExtension(files[0].Name));
        Stream src = await files[0].OpenReadAsync().ConfigureAwait(true);
        // Both streams are disposed when the copy ends, so the temp file is complete and closed
        // before its path is returned.
        await using (src) { await using var dst = System.IO.File.Create(tmp); await src.CopyToAsync(dst).ConfigureAwait(true); }
        return tmp;
    }
    /// <summary>
    /// Картинка в оттенках серого: прозрачное ложится на белое. PNG с прозрачностью иначе прожигал бы
    /// прямоугольник — принтер не понимает альфа-канал. Больше 2048 px по стороне — уменьшается.
    /// </summary>
    internal static (int Width, int Height, byte[] Gray)? Gray(string file)
    {
        // Width, height and grey bytes are filled inside the using block and returned after the
        // source bitmap is disposed.
        int W, H;
        byte[] gray;
        using (SkiaSharp.SKBitmap src = SkiaSharp.SKBitmap.Decode(file))
        {
            // A file that does not decode, or decodes to an empty image, gives null and the caller
            // shows the failure flash.
            if (src == null || src.Width <= 0 || src.Height <= 0) return null;
            SkiaSharp.SKBitmap img = src;
            SkiaSharp.SKBitmap? scaled = null;
            // Pictures over 2048 on either side are scaled so the long side becomes 2048:
            // 4096×1024 gives f = 0.5 and 2048×512. Each side is kept at least 1.
            if (img.Width > 2048 || img.Height > 2048)
            {
                double f = 2048d / Math.Max(img.Width, img.Height);
                scaled = img.Resize(new SkiaSharp.SKImageInfo(Math.Max(1, (int)(img.Width * f)), Math.Max(1, (int)(img.Height * f))), SkiaSharp.SKFilterQuality.Medium);
                // If resizing fails, the full-size image is used instead.
                if (scaled != null) img = scaled;
            }
            try
            {
                // Pixels are copied into unpremultiplied RGBA so each pixel's colour and alpha can
                // be read as four plain bytes.
                using var px = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(img.Width, img.Height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Unpremul));
                // When a direct conversion is not possible, the image is drawn onto a cleared
                // transparent bitmap of the same size instead.
                if (!img.CopyTo(px, SkiaSharp.SKColorType.Rgba8888))
                {
                    using var c = new SkiaSharp.SKCanvas(px);
                    c.Clear(SkiaSharp.SKColors.Transparent);
                    c.DrawBitmap(img, 0, 0);
                }
                W = px.Width;
                H = px.Height;
                byte[] rgba = px.Bytes;
                // One byte per pixel, row after row, W × H in total.
                gray = new byte[W * H];
                for (int i = 0; i < W * H; i++)
                {
                    double r = rgba[i * 4], g = rgba[i * 4 + 1], b = rgba[i * 4 + 2], a = rgba[i * 4 + 3] / 255.0;
                    // Luminance uses the 0.299/0.587/0.114 weights on red, green and blue.
                    double l = 0.299 * r + 0.587 * g + 0.114 * b;
                    // The pixel is then blended over white by its alpha. Example: pure red at
                    // alpha 128 gives l ≈ 76.2 and a ≈ 0.502, so 38.3 + 127.0 ≈ 165. A fully
                    // transparent pixel gives 255, white.
                    gray[i] = (byte)Math.Clamp(Math.Round(l * a + 255.0 * (1 - a)), 0, 255);
                }
            }
            finally { scaled?.Dispose(); }
        }
        return (W, H, gray);
    }
    // ---------- «Блоки» ----------
    private void BlocksTab(StackPanel col, PrintDocDef def)
    {
        // Blocks from the document definition come first, each as a simple on/off chip built from
        // the effective value.
        PrintDocEffective? eff = _m.Effective();
        if (eff == null) return;
        if (def.Has("blocks"))
        {
            foreach (PrintDocBlockDef b in def.Blocks)
            {
                string id = b.Id;
                col.Children.Add(FieldHead(_m.Title(b.Title), "blocks." + id));
                bool on = eff.Block(id);
                col.Children.Add(Touch(Ux.Chip(_m.Title(b.Title), on, "pos-print-docs-block-" + id, () => _m.SetBlock(id, !on))));
            }
        }
        // Блоки v2 по частям документа. Блок без умолчания — тремя состояниями, с умолчанием — переключателем.
        IEnumerable<IGrouping<string, PrintDocV2BlockDef>> parts = _m.V2Blocks().GroupBy(b => _m.V2BlockInfo(b.Id).Item2);
        foreach (IGrouping<string, PrintDocV2BlockDef> part in parts)
        {
            var group = new StackPanel();
            group.Children.Add(Ux.Section(_w.Part(part.Key)));
            foreach (PrintDocV2BlockDef b in part)
            {
                string id = b.Id;
                string title = _m.V2BlockInfo(id).Item1;
                group.Children.Add(FieldHead(title, "blocks." + id));
                bool? cur = _m.V2BlockValue(id);
                // A block without a catalogue default can inherit, so it gets the three-state
                // choice. One with a default only toggles on and off, where anything but true
                // counts as off.
                if (b.Default == null)
                    group.Children.Add(TriState("pos-print-docs-block-" + id, title, cur, v => _m.SetV2Block(id, v)));
                else
                    group.Children.Add(Touch(Ux.Chip(title, cur == true, "pos-print-docs-block-" + id, () => _m.SetV2Block(id, cur != true))));
            }
            col.Children.Add(Ux.Group("pos-print-docs-v2-blocks-" + part.Key, group, _w.Part(part.Key)));
        }
        // The kitchen settings appear at the end of the blocks tab, only when the v2 catalogue has
        // them.
        if (_m.HasV2("kitchen")) KitchenField(col);
    }
    /// <summary>Кухонный чек движка v2: сортировка, разделение, изменения, модификаторы и флаги.</summary>
    private void KitchenField(StackPanel col)
    {
        // The model's current kitchen settings are the starting values; every change sends a
        // function that copies them with one field replaced.
        PrintDocKitchen eff = _m.KitchenValue;
        PrintDocsV2Catalog v2 = PosPrintDocCatalog.Current.V2;
        var group = new StackPanel();
        group.Children.Add(Ux.Section(_m.V2FieldTitle("kitchen")));
        // Pod adds the field heading to the group itself and returns the choice, which the caller
        // then adds, so each heading lands above its chips.
        Control Pod(string field, string label, IReadOnlyList<string> values, string cur, Func<PrintDocKitchen, string, PrintDocKitchen> set, string prefix)
        {
            group.Children.Add(FieldHead(label, "kitchen." + field));
            // The chip text comes from the v2 enum words under the given prefix, for example
            // "kitchenSort." plus the value.
            return Choice("pos-print-docs-kitchen-" + field, label, values.Select(v => (_m.V2EnumText(prefix + "." + v), cur == v, new Action(() => _m.SetKitchen(x => set(x, v))))).ToArray());
        }
        void Flag(string field, string tid, bool? cur, Func<PrintDocKitchen, bool, PrintDocKitchen> set)
        {
            string label = _m.V2EnumText("kitchen." + field);
            group.Children.Add(FieldHead(label, "kitchen." + field));
            // A flag counts as on only when it is exactly true; clicking sends the opposite of
            // that.
            group.Children.Add(Touch(Ux.Chip(label, cur == true, "pos-print-docs-kitchen-" + tid, () => _m.SetKitchen(x => set(x, cur != true)))));
        }
        group.Children.Add(Pod("sort", _w.KitchenSort, v2.KitchenSort, eff.Sort, (x, v) => x with { Sort = v }, "kitchenSort"));
        group.Children.Add(Pod("split", _w.KitchenSplit, v2.KitchenSplit, eff.Split, (x, v) => x with { Split = v }, "kitchenSplit"));
        group.Children.Add(Pod("changes", _w.KitchenChanges, v2.KitchenChanges, eff.Changes, (x, v) => x with { Changes = v }, "kitchenChanges"));
        group.Children.Add(Pod("modifiers", _w.KitchenModifiers, v2.KitchenModifiers, eff.Modifiers, (x, v) => x with { Modifiers = v }, "kitchenModifiers"));
        Flag("mergeSame", "merge-same", eff.MergeSame, (x, v) => x with { MergeSame = v });
        Flag("cutByCourse", "cut-by-course", eff.CutByCourse, (x, v) => x with { CutByCourse = v });
        Flag("count", "count", eff.Count, (x, v) => x with { Count = v });
        col.Children.Add(Ux.Group("pos-print-docs-kitchen", group, _m.V2FieldTitle("kitchen")));
    }
    // ---------- «Печатающий» ----------
    private void PrinterField(StackPanel col, PrintDocDef def, PrintDocEffective eff)
    {
        col.Children.Add(FieldHead(T.Printer, "printer"));
        // Документы, печатаемые по станции, выбора устройства здесь не имеют.
        if (def.Routing == "station" || !def.Has("printer"))
        {
            col.Children.Add(Ux.Group("pos-print-docs-printer", Ux.Muted(T.PrinterByStation), T.Printer));
            return;
        }
        var options = new WrapPanel();
        void Option(string label, string tail, bool sel, PrintDocPrinter value) => options.Children.Add(Touch(Ux.Chip(label, sel, "pos-print-docs-printer-option-" + tail, () => _m.SetPrinter(value))));
        PrintDocPrinter p = eff.Printer;
        // Role and ask are always offered; ask is a printer value with every detail null.
        Option(T.PrinterRole, "role", p.Mode == "role", PrintDocPrinter.Role);
        Option(T.PrinterAsk, "ask", p.Mode == "ask", new PrintDocPrinter("ask", null, null, null, null));
        // Группы принтеров точки — отдельные варианты.
        string here = PosPrintDocsModels.LocationOf(_shell.Session);
        // Each printer group of this location is an option; a missing group list counts as empty.
        foreach (PrinterGroup g in PosBillPrinters.Groups(_shell.Session, here) ?? Array.Empty<PrinterGroup>())
            Option(T.PrinterGroup.Replace("{name}", g.Name), "group-" + g.Id, p.Mode == "group" && p.GroupId == g.Id, new PrintDocPrinter("group", null, null, g.Id, g.Name));
        // Каждый принтер точки — вариант напрямую; пока список не загружен, их нет.
        IReadOnlyList<LocationPrinter>? printers = _printers;
        // Each printer of this location is offered directly, labelled by the shared printer-label
        // helper; until LoadPrinters returns, this list is empty.
        foreach (LocationPrinter x in printers ?? Array.Empty<LocationPrinter>())
            Option(
                PosBillPrinters.Label(x.Target, printers, "offline"),
                x.DeviceId,
                p.Mode == "device" && p.DeviceId == x.DeviceId,
                new PrintDocPrinter("device", x.DeviceId, x.BridgeId, null, x.Name));
        // Выбранный принтер, которого нет в списке, — показываем выбранным, как есть.
        if (p.Mode == "device")
        {
            string? cur = p.DeviceId;
            if (cur != null && (printers == null || !printers.Any(x => x.DeviceId == cur)))
                Option(p.Name ?? cur, cur, true, p);
        }
        // Фискальный вариант: ККТ этого места или конкретная ККТ, если их несколько.
        FiscalPrintTexts f = _m.FiscalTexts;
        // The fiscal option appears only when the model allows fiscal printing.
        if (_m.FiscalAllowed())
        {
            options.Children.Add(Touch(Ux.Chip(f.Option, p.Mode == "fiscal" && p.DeviceId == null, "pos-print-docs-printer-fiscal", () => _m.SetPrinter(PosPrintDocsModel.FiscalHere))));
            IReadOnlyList<FiscalKkt>? kkts = _m.Kkts;
            // Single cash registers are chosen through the general fiscal option; a chip per
            // register appears only when there are two or more.
            if (kkts is { Count: > 1 })
                foreach (FiscalKkt kk in kkts)
                    options.Children.Add(Touch(Ux.Chip(f.Device(kk.Offline ? kk.Name + " · offline" : kk.Name), p.Mode == "fiscal" && p.DeviceId == kk.DeviceId, "pos-print-docs-printer-fiscal-" + kk.DeviceId, () => _m.SetPrinter(PosPrintDocsModel.FiscalOf(kk)))));
            // Сохранённая ККТ, которой нет в списке, — показываем выбранной, как есть.
            if (p.Mode == "fiscal" && p.DeviceId != null && (kkts == null || kkts.Count <= 1))
                options.Children.Add(Touch(Ux.Chip(f.Device(p.Name ?? p.DeviceId), true, "pos-print-docs-printer-fiscal-" + p.DeviceId, () => _m.SetPrinter(p))));
            // The register list is requested once when still unknown; the load is tied to the
            // session's lifetime and is not awaited.
            if (_m.Kkts == null) _ = _m.LoadKktsAsync(_shell.Session.Life);
        }
        col.Children.Add(Ux.Group("pos-print-docs-printer", options, T.Printer));
        // The printer list is loaded the first time this field is drawn; LoadPrinters sets an
        // empty list at once, so later renders do not reload it.
        if (printers == null) LoadPrinters();
        // With fiscal printing chosen, the notes below explain it, with an extra warning when the
        // model has one.
        if (_m.FiscalSelected() != null)
        {
            col.Children.Add(Ux.Caption(f.Hint).TestId("pos-print-docs-printer-fiscal-note"));
            if (_m.FiscalWarning() is { } warn) col.Children.Add(Ux.Caption("⚠ " + warn).TestId("pos-print-docs-printer-fiscal-warning"));
            col.Children.Add(Ux.Caption(f.OldPos).TestId("pos-print-docs-printer-fiscal-old"));
        }
    }
    /// <summary>Закладка «Печатающий»: запасной принтер, сигнал, денежный ящик, отрез и ширина бумаги устройства.</summary>
    private void PrinterTab(StackPanel col, PrintDocDef def)
    {
        PrintDocEffective? eff = _m.Effective();
        if (eff == null) return;
        // The tab reads the v2 settings from the effective document, so the values shown are what
        // would apply.
        PrintDocV2Settings v2 = eff.V2Fields;
        if (_m.HasV2("fallback"))
        {
            col.Children.Add(FieldHead(_m.V2FieldTitle("fallback"), "fallback"));
            var options = new WrapPanel();
            // "No fallback" is stored as null.
            options.Children.Add(Touch(Ux.Chip(_w.FallbackNone, v2.Fallback == null, "pos-print-docs-fallback-none", () => _m.SetFallback(null))));
            foreach (LocationPrinter x in _printers ?? Array.Empty<LocationPrinter>())
            {
                LocationPrinter printer = x;
                options.Children.Add(Touch(Ux.Chip(PosBillPrinters.Label(x.Target, _printers, "offline"), v2.Fallback?.DeviceId == x.DeviceId, "pos-print-docs-fallback-" + x.DeviceId, () => _m.SetFallback(new PrintDocFallback(printer.DeviceId, printer.BridgeId, printer.Name)))));
            }
            PrintDocFallback? fb = v2.Fallback;
            // A saved fallback printer that is missing from the list stays visible and selected,
            // as in PrinterField.
            if (fb != null && (_printers == null || !_printers.Any(x => x.DeviceId == fb.DeviceId)))
                options.Children.Add(Touch(Ux.Chip(fb.Name ?? fb.DeviceId, true, "pos-print-docs-fallback-" + fb.DeviceId, () => _m.SetFallback(fb))));
            col.Children.Add(Ux.Group("pos-print-docs-fallback", options, _m.V2FieldTitle("fallback")));
            // Like PrinterField, this tab can start the printer list load.
            if (_printers == null) LoadPrinters();
        }
        if (_m.HasV2("beep"))
        {
            col.Children.Add(FieldHead(_m.V2FieldTitle("beep"), "beep"));
            col.Children.Add(TriState("pos-print-docs-beep", _m.V2FieldTitle("beep"), v2.Beep, v => _m.SetBeep(v)));
        }
        if (_m.HasV2("drawer"))
        {
            col.Children.Add(FieldHead(_m.V2FieldTitle("drawer"), "drawer"));
            col.Children.Add(TriState("pos-print-docs-drawer", _m.V2FieldTitle("drawer"), v2.Drawer, v => _m.SetDrawer(v)));
        }
        if (_m.HasV2("cut"))
        {
            col.Children.Add(FieldHead(_m.V2FieldTitle("cut"), "cut"));
            // The first cut choice stores null, meaning the level above decides; the others come
            // from the catalogue's cut values.
            var cuts = new List<(string, bool, Action)> { (_w.Today, v2.Cut == null, () => _m.SetCut(null)) };
            foreach (string c in PosPrintDocCatalog.Current.V2.Cut)
            {
                string cut = c;
                cuts.Add((_m.V2EnumText("cut." + c), v2.Cut == c, () => _m.SetCut(cut)));
            }
            col.Children.Add(Choice("pos-print-docs-cut", _m.V2FieldTitle("cut"), cuts.ToArray()));
        }
        // Paper width belongs to the device, so it is offered only when the device level is among
        // the model's levels.
        if (_m.Levels().Contains(PrintDocLevel.Device))
        {
            col.Children.Add(Ux.Section(T.PaperWidth));
            // Paper width is read from the draft: a null width is "auto", and 58 or 80 send a new
            // paper value with only the width set.
            PrintDocsPaper? paper = _m.Ui.PaperDraft;
            col.Children.Add(Choice("pos-print-docs-paper-width", T.PaperWidth,
                (T.PaperAuto, paper?.Width == null, () => _m.SetPaper(null)),
                (T.PreviewWidth.Replace("{n}", "58"), paper?.Width == 58, () => _m.SetPaper(new PrintDocsPaper(58, null))),
                (T.PreviewWidth.Replace("{n}", "80"), paper?.Width == 80, () => _m.SetPaper(new PrintDocsPaper(80, null)))));
            col.Children.Add(Ux.Caption(T.PaperHint));
        }
    }
    // ---------- «Авто» ----------
    private void AutoTab(StackPanel col, PrintDocDef def)
    {
        PrintDocEffective? eff = _m.Effective();
        if (eff == null) return;
        if (_m.HasV2("autoWhen"))
        {
            // Channels and payment methods both toggle membership in lists of the model's
            // auto-when value; a missing list counts as nothing selected.
            PrintDocAutoWhen w = _m.AutoWhenValue;
            // Каналы и способы оплаты — из каталога, а не хардкодом.
            var when = new StackPanel();
            when.Children.Add(FieldHead(_m.V2FieldTitle("autoWhen"), "autoWhen"));
            when.Children.Add(Ux.Caption(_m.V2EnumText("autoWhen.channels")));
            var channels = new WrapPanel();
            foreach (string ch in PosPrintDocCatalog.Current.Enums.Channels)
            {
                string c = ch;
                // A channel is on only when the list exists and contains it.
                bool on = w.Channels?.Contains(ch) == true;
                channels.Children.Add(Touch(Ux.Chip(ChannelLabel(ch), on, "pos-print-docs-auto-when-channel-" + ch, () => _m.ToggleAutoWhen(false, c, !on))));
            }
            when.Children.Add(channels);
            when.Children.Add(Ux.Caption(_m.V2EnumText("autoWhen.payMethods")));
            var pays = new WrapPanel();
            foreach (string pm in PosPrintDocCatalog.Current.V2.PayMethods)
            {
                string p = pm;
                bool on = w.PayMethods?.Contains(pm) == true;
                // The first argument of ToggleAutoWhen tells payment methods (true) from channels
                // (false).
                pays.Children.Add(Touch(Ux.Chip(_m.V2EnumText("payMethod." + pm), on, "pos-print-docs-auto-when-pay-" + pm, () => _m.ToggleAutoWhen(true, p, !on))));
            }
            when.Children.Add(pays);
            // These two flags toggle between true and null, never false, so switching one off
            // returns it to "not set".
            when.Children.Add(Touch(Ux.Chip(_m.V2EnumText("autoWhen.skipIfDigital"), w.SkipIfDigital == true, "pos-print-docs-auto-when-skip-digital", () => _m.SetAutoSkipDigital(w.SkipIfDigital == true ? null : true))));
            when.Children.Add(Touch(Ux.Chip(_m.V2EnumText("autoWhen.ask"), w.Ask == true, "pos-print-docs-auto-when-ask", () => _m.SetAutoAsk(w.Ask == true ? null : true))));
            col.Children.Add(Ux.Group("pos-print-docs-auto-when", when, _m.V2FieldTitle("autoWhen")));
        }
        if (_m.HasV2("prepLead"))
        {
            col.Children.Add(FieldHead(_m.V2FieldTitle("prepLead"), "prepLead"));
            // Lead time uses the clearable number box; empty or non-numeric input sends null.
            col.Children.Add(Number("pos-print-docs-prep-lead", _m.V2FieldTitle("prepLead"), eff.V2Fields.PrepLead, n => _m.SetPrepLead(n)));
        }
    }
    /// <summary>
    /// Channel keys map to their words; any unknown key is shown as it is.
    /// </summary>
    private string ChannelLabel(string c) => c switch
    {
        "dine-in" => T.ChannelHall,
        "pickup" => T.ChannelTakeaway,
        "delivery" => T.ChannelDelivery,
        "aggregator" => T.ChannelAggregator,
        _ => c,
    };
    /// <summary>Список принтеров точки грузится в фоне; до ответа он пуст, по приходу редактор перерисовывается.</summary>
    private void LoadPrinters()
    {
        // The empty list is set before the load starts, so renders during the load show no
        // printers and do not start another request.
        _printers = Array.Empty<LocationPrinter>();
        PosSession s = _shell.Session;
        string loc = PosPrintDocsModels.LocationOf(s);
        // The request runs on the thread pool so the UI is not held while the location's printers
        // are fetched.
        _ = Task.Run(async () =>
        {
            IReadOnlyList<LocationPrinter> got;
            try { got = await PosBillPrinters.ListAsync(s, loc, s.Life).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            // The result is stored and the editor redrawn on the UI thread; only the editor is
            // rebuilt, since nothing else here shows printers.
            Dispatcher.UIThread.Post(() => { _printers = got; RenderEditor(); });
        });
    }
    private void RenderPreview()
    {
        // The sample column is fixed at 300 wide, which is why the Trio preview column can size to
        // its content.
        var col = new StackPanel { Width = 300 };
        col.Children.Add(Ux.Section(T.Preview));
        // Ширина образца ленты: 58 или 80 мм.
        int previewMm = _m.PreviewMm();
        // Выбрана фискальная печать — вместо выбора ширины пояснение.
        bool previewFiscal = _m.FiscalSelected() != null;
        // Образец сопроводительного листа рисуется отдельной страницей.
        SheetPage? page = _m.SheetPagePreview();
        // Этикетка — тоже своей страницей.
        LabelPage? label = _m.LabelPagePreview();
        // Fiscal printing on a receipt with no sheet or label page shows a note instead of the
        // tape-width choice, since the width then comes from the document.
        if (page == null && label == null && previewFiscal)
        {
            col.Children.Add(Ux.Caption(_m.FiscalTexts.PreviewNote).TestId("pos-print-docs-preview-fiscal"));
            if (_m.Kkts == null) _ = _m.LoadKktsAsync(_shell.Session.Life);
        }
        else if (page == null && label == null)
            col.Children.Add(Choice("pos-print-docs-preview-width", T.Preview, (T.PreviewWidth.Replace("{n}", "58"), previewMm == 58, () => _m.SetPreviewMm(58)), (T.PreviewWidth.Replace("{n}", "80"), previewMm == 80, () => _m.SetPreviewMm(80))));
        // The sheet page takes priority over the label page, which takes priority over the tape
        // sample.
        if (page != null) col.Children.Add(SheetPageView(page));
        else if (label != null) col.Children.Add(LabelPageView(label));
        else
        {
            PrintDocument? doc = _m.Preview();
            if (doc != null)
            {
                // Tape width on screen: fiscal samples scale the document's column count, clamped
                // to 16–64 (default 32), by 210/32 — 32 columns give 210 and 48 give 315.
                // Otherwise 58 mm is 210 and 80 mm is 280.
                Control paper = Paper(doc, previewFiscal ? Math.Clamp(doc.Width ?? 32, 16, 64) * 210d / 32 : (previewMm == 58 ? 210 : 280));
                // Печать с поворотом на 90° — образец тоже повёрнут.
                if (_m.Effective()?.Rotate == 90)
                {
                    // LayoutTransformControl rotates during layout, so the turned sample takes up
                    // rotated space in the column instead of overlapping it.
                    var transformed = new LayoutTransformControl { Child = paper };
                    transformed.LayoutTransform = new RotateTransform(90);
                    transformed.HorizontalAlignment = HorizontalAlignment.Left;
                    paper = transformed;
                }
                col.Children.Add(paper);
            }
        }
        // The sample is wrapped twice: an outer pane group and an inner preview group, each with
        // its own id.
        _preview.Content = Ux.Group("pos-print-docs-preview-pane", Ux.Group("pos-print-docs-preview", col, T.Preview), T.Preview);
    }
    /// <summary>Страница сопроводительного листа на экране: поля и блоки в масштабе, внизу — размер листа текстом.</summary>
    internal static Control SheetPageView(SheetPage p)
    {
        // Блок-заглушка под логотип, реквизиты или строку содержимого.
        Border Block(string text, double f) => new Border { Height = f, Margin = new Thickness(0, 0, 0, 4), Background = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)), Child = new TextBlock { Text = text, FontSize = 9, Foreground = Brushes.Gray, Margin = new Thickness(3, 1, 3, 1) } };
        // Экран — 280×380 px, чтобы высокая страница не выдавливала панель. Поля и блоки — к экрану.
        double s = Math.Min(280d / p.WidthMm, 380d / p.HeightMm);
        // Margins in millimetres become inner padding at the same scale.
        var inner = new StackPanel { Margin = new Thickness(p.Left * s, p.Top * s, p.Right * s, p.Bottom * s) };
        if (p.Logo || p.Requisites)
        {
            var head = new DockPanel();
            // Logo and requisites placeholders are 24 mm tall on the scale plus 8 units.
            if (p.Logo) head.Children.Add(Block("logo", 24 * s + 8));
            if (p.Requisites) head.Children.Add(Block("requisites", 24 * s + 8));
            inner.Children.Add(head);
        }
        // Six fixed placeholder rows stand for the body; their content is not drawn.
        for (int i = 0; i < 6; i++) inner.Children.Add(Block("", 6 * s + 3));
        Control sheet = new Border { Width = p.WidthMm * s, Height = p.HeightMm * s, Background = Brushes.White, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left, Child = new Border { BorderBrush = Brushes.Silver, BorderThickness = new Thickness(0.5), Child = inner } };
        var page = new StackPanel();
        page.Children.Add(sheet);
        // The caption gives the size name and exact millimetres, since the drawing is scaled.
        page.Children.Add(Ux.Caption($"{p.Size} · {p.WidthMm}×{p.HeightMm} mm"));
        AutomationProperties.SetAutomationId(page, "pos-print-docs-sheet-page");
        return page;
    }
    /// <summary>Этикетка на экране в масштабе (до 260×300 px): строки текста, код — тёмной полосой внизу.</summary>
    internal static Control LabelPageView(LabelPage p)
    {
        // The label is scaled into at most 260×300: a 58×40 mm label gives min(4.48, 7.5) ≈ 4.48,
        // about 260×179.
        double s = Math.Min(260d / p.WidthMm, 300d / p.HeightMm);
        var inner = new StackPanel { Margin = new Thickness(2 * s) };
        foreach (string line in p.Lines)
        {
            // Text size follows the scale but never drops below 8; lines that do not fit are cut
            // with an ellipsis.
            inner.Children.Add(new TextBlock { Text = line, FontSize = Math.Max(8, 2.6 * s), Foreground = Brushes.DimGray, TextTrimming = TextTrimming.CharacterEllipsis });
        }
        // When the label has a code, a dark bar 8 mm high on the scale stands for it.
        if (p.Code != null) inner.Children.Add(new Border { Height = 8 * s, Margin = new Thickness(0, 2, 0, 0), Background = new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)) });
        // The label clips its content, so long text does not spill past the rounded border.
        Control comp = new Border { Width = p.WidthMm * s, Height = p.HeightMm * s, Background = Brushes.White, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Child = inner, ClipToBounds = true };
        var panel = new StackPanel();
        panel.Children.Add(comp);
        // The caption shows width and height with at most one decimal, then the output mode.
        panel.Children.Add(Ux.Caption($"{p.WidthMm:0.#}×{p.HeightMm:0.#} mm · {p.Output}"));
        AutomationProperties.SetAutomationId(panel, "pos-print-docs-label-page");
        return panel;
    }
    /// <summary>Чек или кухонный ярлык на экран: строки той же модели, что ушли бы на принтер, моноширинным шрифтом.</summary>
    internal static Control Paper(PrintDocument doc, double widthPx)
    {
        // Document width is in characters: 42 when unset, and never below 16.
        int cols = Math.Max(16, doc.Width ?? 42);
        // Размер шрифта — по ширине ленты и числу колонок.
        double size = widthPx / cols * 1.62;
        var stack = new StackPanel();
        foreach (PrintLine line in doc.Lines)
        {
            string type = line.Type;
            if (type == "rule")
            {
                // A rule is a row of dashes as wide as the column count.
                stack.Children.Add(Text(new string('-', cols), null, false, null, ref size));
                continue;
            }
            if (type == "feed")
            {
                // A feed is blank space of one line height per counted line, at least one.
                stack.Children.Add(new Border { Height = size * Math.Max(1, line.Count ?? 1) });
                continue;
            }
            if (type == "cols")
            {
                var row = new DockPanel { LastChildFill = true };
                // Правая колонка прижата вправо, левая занимает остаток.
                var left = Text(line.Right ?? "", "right", line.Bold, line.Size, ref size);
                DockPanel.SetDock(left, Dock.Right);
                row.Children.Add(left);
                row.Children.Add(Text(line.Left ?? "", null, line.Bold, line.Size, ref size));
                stack.Children.Add(row);
                continue;
            }
            if (type == "image")
            {
                // Ширина картинки — к ленте в 576 точек, не шире образца.
                if (line.Image is { } b64)
                {
                    if (Png(b64) is { } bmp)
                    {
                        stack.Children.Add(new Image
                        {
                            Source = bmp,
                            Width = Math.Min(widthPx, bmp.PixelSize.Width * widthPx / 576),
                            HorizontalAlignment = line.Align == "left" ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                            Margin = new Thickness(0, 2, 0, 2),
                        });
                    }
                    // An image line with data ends here even when decoding fails, so a broken
                    // image leaves a gap instead of text.
                    continue;
                }
            }
            if (type == "barcode")
            {
                // Код показывается значением с условной рамкой: штрихкод или DataMatrix.
                stack.Children.Add(new TextBlock
                {
                    Text = (line.Symbology == "datamatrix" ? "▦ " : "||||| ") + line.Code + (line.Symbology == "datamatrix" ? " ▦" : " |||||"),
                    FontFamily = Mono,
                    FontSize = size,
                    Foreground = Brushes.Black,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = line.Align switch { "left" => TextAlignment.Left, "right" => TextAlignment.Right, _ => TextAlignment.Center },
                    Margin = new Thickness(0, 4, 0, 4),
                });
                continue;
            }
            if (type == "qr")
            {
                // Квадрат-заглушка вместо самого QR.
                stack.Children.Add(new Border { Width = size * 7, Height = size * 7, BorderBrush = Brushes.Black, BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 4), Child = new TextBlock { Text = "QR", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Black } });
                continue;
            }
            // Прочие типы — текстовая строка, если текст есть.
            if (line.Text is { } t) stack.Children.Add(Text(t, line.Align, line.Bold, line.Size, ref size));
        }
        // The sample adds 10 of padding on each side, so the paper is 20 wider than the text area.
        var paper = new Border { Child = stack, Width = widthPx + 20, Padding = new Thickness(10), Background = Brushes.White, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 6, 0, 6), HorizontalAlignment = HorizontalAlignment.Left };
        return paper;
    }
    /// <summary>Картинка строки для образца; ошибка распаковки → просто без картинки.</summary>
    private static Bitmap? Png(string b64)
    {
        // The image is decoded from Base64 through a memory stream; the bitmap is built before the
        // stream is disposed.
        try { using var ms = new MemoryStream(Convert.FromBase64String(b64)); return new Bitmap(ms); }
        catch (Exception e) when (e is FormatException or NotSupportedException or IOException or ArgumentException or InvalidOperationException) { return null; }
    }
    private static TextBlock Text(string text, string? align, bool bold, int? sz, ref double size) => new()
    {
        Text = text,
        FontFamily = Mono,
        FontSize = size * (sz is >= 2 ? 2 : 1),
        FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
        Foreground = Brushes.Black,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = align switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, _ => TextAlignment.Left },
    };
    private void RenderFooter()
    {
        PrintDocsUiState u = _m.Ui;
        var stack = new StackPanel();
        // A cloud-state notice comes first; the "in use" state is a warning, and every other state
        // is informational.
        if (_m.Notice() is { } n)
        {
            var cloud = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            cloud.Children.Add(Ux.Banner(_m.NoticeLabel(n), n == PrintDocsCloudState.InUse ? BannerTone.Warning : BannerTone.Info, "pos-print-docs-cloud-notice"));
            // The discard-local button appears only when the model allows it and is disabled while
            // busy.
            if (_m.CanDiscardLocal)
            {
                Button drop = Touch(Ux.Button(T.LocalDrop, "pos-print-docs-discard-local", () => _ = DiscardLocalAsync(), ButtonKind.Danger, !u.Busy));
                drop.HorizontalAlignment = HorizontalAlignment.Left;
                drop.Margin = new Thickness(0, 6, 0, 0);
                cloud.Children.Add(drop);
            }
            stack.Children.Add(cloud);
        }
        // One result banner: saved and test-ok are success, pending and queued are warnings, and
        // every other value is shown as an error.
        if (_m.VisibleBanner() is { } b)
        {
            (BannerTone tone, string id) = b switch
            {
                PrintDocsBanner.Saved or PrintDocsBanner.TestOk => (BannerTone.Success, "pos-print-docs-saved"),
                PrintDocsBanner.Pending or PrintDocsBanner.TestQueued => (BannerTone.Warning, "pos-print-docs-pending"),
                _ => (BannerTone.Error, "pos-print-docs-error"),
            };
            // Extra detail from the model is added after a dash when present.
            string text = _m.BannerLabel(b) + (string.IsNullOrEmpty(u.BannerText) ? "" : " — " + u.BannerText);
            Control banner = Ux.Banner(text, tone, id);
            banner.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(banner);
        }
        var actions = new List<Control>();
        if (u.Kind != null)
        {
            // Reset is offered only away from the default level, since the default has nothing to
            // reset.
            if (u.Level != PrintDocLevel.Default) actions.Add(Touch(Ux.Button(T.Reset, "pos-print-docs-reset", () => _ = _m.ResetAsync(), ButtonKind.Quiet, !u.Busy)));
            // В раскладке шагами предпросмотр открывается и закрывается кнопкой.
            if (_layout == PrintDocsLayout.Steps && !u.ListStep)
            {
                // The Steps preview toggle is view state only: it flips _previewStep and redraws
                // without touching the model.
                actions.Add(Touch(Ux.Button(_previewStep ? _fw.PreviewBack : _fw.PreviewOpen, "pos-print-docs-preview-open", () => { _previewStep = !_previewStep; Render(); }, ButtonKind.Quiet, true)));
            }
            Button test = Touch(Ux.Button("🖨 " + T.TestPrint, "pos-print-docs-test-print", () => _ = _m.TestPrintAsync(), ButtonKind.Tonal, !u.Busy));
            // Подсказка кнопки — её сочетание клавиш.
            ToolTip.SetTip(test, _fw.TestKey);
            actions.Add(test);
            // While locked, an approve button asks for approval; it is disabled while busy.
            if (!u.Unlocked) actions.Add(Touch(Ux.Button(T.Approve, "pos-print-docs-approve", () => _ = UnlockAsync(), ButtonKind.Normal, !u.Busy)));
            // Save is enabled only when not busy, there are edits or the sheet is still locked,
            // and no code has an error — the same rule as Ctrl+S.
            Button save = Touch(Ux.Button(T.Save, "pos-print-docs-save", () => _ = _m.SaveAsync(), ButtonKind.Primary, !u.Busy && (u.Dirty || !u.Unlocked) && !_m.HasCodeErrors));
            ToolTip.SetTip(save, _fw.SaveKey);
            actions.Add(save);
            // Ошибки кодов блокируют сохранение — без причины кнопка «не нажимается».
            if (_m.HasCodeErrors) stack.Children.Add(Ux.Caption("⚠ " + _w.CodeErrorSave));
        }
        // The actions row is added even when empty, so the footer keeps its group with no document
        // selected.
        stack.Children.Add(Ux.Group("pos-print-docs-actions", ActionsRow(actions), T.Save));
        // The "denied" note is inserted at the top, above notices and banners, while a selected
        // document is still locked.
        if (!u.Unlocked && u.Kind != null) stack.Children.Insert(0, Ux.Caption(T.Denied));
        _footer.Content = stack;
    }
    /// <summary>Пояснение: всплывающая подсказка и текст для скринридера из одного места.</summary>
    private static void ToolTipSet(Control c, string tip)
    {
        // An empty tip sets neither tooltip nor help text.
        if (tip.Length == 0) return;
        ToolTip.SetTip(c, tip);
        AutomationProperties.SetHelpText(c, tip);
    }
    /// <summary>Кнопки с переносом, прижатые вправо: узкий лист не обрезает их.</summary>
    private static Control ActionsRow(IReadOnlyList<Control> buttons)
    {
        // The row wraps and aligns right, so on a narrow sheet the buttons move to a new line
        // instead of being cut off.
        var row = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (Control c in buttons)
        {
            // Each button's margin is replaced here, overriding the one Touch gave it.
            c.Margin = new Thickness(8, 0, 0, 6);
            row.Children.Add(c);
        }
        return row;
    }
    private async Task DiscardLocalAsync()
    {
        // The user must confirm; choosing keep returns without changing anything.
        if (!await GarvoraDialogs.ShowAsync(this, new GarvoraDialog { Title = T.LocalDrop, Content = GarvoraDialogs.Message(T.LocalDropConfirm), PrimaryText = T.LocalDropYes, SecondaryText = T.LocalKeep, IsDestructive = true, PrimaryTestId = "pos-print-docs-discard-local-yes", SecondaryTestId = "pos-print-docs-discard-local-keep" }).ConfigureAwait(true)) return;
        // A successful discard needs no message, since the model redraws through Changed.
        if (await _m.DiscardLocalAsync().ConfigureAwait(true)) return;
        // A failed discard while the sheet is still locked is explained as missing approval.
        if (!_m.Ui.Unlocked) _shell.Session.ShowFlash(T.Denied);
    }
    private async Task UnlockAsync()
    {
        // A refused approval is shown as a flash; success is reflected by the model's next change.
        if (!await _m.UnlockAsync()) _shell.Session.ShowFlash(T.Denied);
    }
    public bool OnEnter()
    {
        // Несохранённые правки выбранного документа при входе сразу сохраняются.
        PrintDocsUiState u = _m.Ui;
        // Unsaved edits to the selected document are saved when the sheet is entered, unless the
        // model is busy; the save is not awaited.
        if (u != null && u.Kind != null && u.Dirty && !u.Busy) _ = _m.SaveAsync();
        // Always reports the entry as handled.
        return true;
    }
}
