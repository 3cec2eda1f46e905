/*
 * Shows a sheet for a scanned code that matched no item, where the user can bind the code to an
 * existing item, sell it by price or create a new item for it. The static Attach listens to the
 * model's state, marshals each change onto the shell's dispatcher, keeps at most one open view per
 * code and calls Refresh with every new state. Refresh redraws the body and footer from the
 * state's Step, while clicks, Enter and Back only call model actions and wait for the next state.
 * While Busy, inputs and buttons are disabled and the sheet cannot be dismissed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Sheet for an unknown scanned code: bind it to an existing item, sell it
/// by price or create a new item for it.
/// </summary>
public sealed class PosBarcodeBindView : UserControl, IPosSheet
{
    /// <summary>
    /// Holds all sheet state; the view reads State.Value and never changes it directly.
    /// </summary>
    private readonly PosBarcodeBindModel _model;
    /// <summary>
    /// Fixed for the life of the view; Attach compares it with state.Code to decide whether this
    /// sheet can be reused.
    /// </summary>
    private readonly string _code;
    private readonly TextBox _search;
    private readonly StackPanel _pick = new();
    private readonly StackPanel _list = new();
    private readonly StackPanel _step = new();
    private readonly StackPanel _status = new();
    private readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
    /// <summary>
    /// Candidate list last drawn by RenderList, compared by reference in Refresh so the list is
    /// only rebuilt when the model supplies a different list instance.
    /// </summary>
    private IReadOnlyList<Garvora.Orders.Hall.CdnMenuItem> _shown = [];
    private readonly StackPanel _outcomes = new();
    private readonly TextBlock _hint;
    private readonly Control _searchRow;

    private readonly PosBarcodeUnknownTexts _t;
    /// <summary>
    /// The new-item controls are created lazily by Form and kept after Back, so text typed earlier
    /// is still there when the NewItem step is entered again.
    /// </summary>
    private StackPanel? _form;
    private UserControl? _formGroup;
    private TextBox? _newName;
    private TextBox? _newPrice;
    private readonly ContentControl _newCategories = new() { IsTabStop = false, Focusable = false };
    private readonly ContentControl _newTax = new() { IsTabStop = false, Focusable = false };
    /// <summary>
    /// Selected category id, set to the first category when the form is built and null if there are
    /// none.
    /// </summary>
    private string? _newCategory;
    /// <summary>
    /// Null means the "default tax" chip is selected; otherwise it holds one of the VAT tokens from
    /// the state.
    /// </summary>
    private string? _newVat;

    private PosBarcodeBindView(PosBarcodeBindModel model, string code)
    {
        _model = model;
        _code = code;
        _search = Ux.Input(
            Ux.Id("pos-bind-barcode-search"),
            PosAppStrings.BarcodeBindSearchPlaceholder,
            "");
        // Each keystroke starts a model search; the matches come back later as state Candidates.
        _search.TextChanged += (_, _) => _model.Search(_search.Text ?? "");

        _t = model.Texts;
        _outcomes.Margin = new Thickness(0, 0, 0, 8);
        _pick.Children.Add(_outcomes);
        var hint = Ux.Caption(PosAppStrings.BarcodeBindHint);
        hint.Margin = new Thickness(0, 0, 0, 8);
        _hint = hint;
        _pick.Children.Add(hint);
        _searchRow = Ux.Labeled(PosAppStrings.BarcodeBindSearchPlaceholder, _search);
        _pick.Children.Add(_searchRow);
        _list.Margin = new Thickness(0, 8, 0, 0);
        _pick.Children.Add(_list);

        var body = new StackPanel();
        body.Children.Add(_pick);
        body.Children.Add(_step);
        body.Children.Add(_status);

        var unknown = PosAppStrings.BarcodeBindNotFound(code);
        Content = PosSheet.Frame(
            PosAppStrings.BarcodeBindTitle,
            body,
            Close,
            "pos-bind-barcode-modal",
            _footer,
            header: null,
            subtitle: unknown,
            grabHandle: true);

        // Focus goes to the search box only when binding is possible, because the search row is
        // hidden otherwise.
        Loaded += (_, _) =>
        {
            if (_model.State.Value.CanBind)
            {
                _search.Focus();
            }
        };
    }

    public static void Attach(PosShell shell, PosBarcodeBindModel model)
    {
        // The currently shown view, captured by the handler below and shared across all state
        // changes.
        PosBarcodeBindView? open = null;
        // Posting puts handling on the UI thread, because the model may raise Changed from any
        // thread.
        model.State.Changed += state => shell.Dispatcher.Post(() =>
        {
            // A closed state or a different code closes the current sheet. For example, if the
            // sheet for code A is open and a state for code B arrives, A is closed and, because B
            // is open, execution falls through and a new view for B is created.
            if (!state.Open || open != null && open._code != state.Code)
            {
                if (open != null)
                {
                    var closing = open;
                    // The local is cleared before shell.Close so later handling never refreshes
                    // the view that is being closed.
                    open = null;
                    shell.Close(closing);
                }
                if (!state.Open)
                {
                    return;
                }
            }

            if (open == null)
            {
                open = new PosBarcodeBindView(model, state.Code);
                shell.Open(open, "barcode-bind", SheetPlacement.Center);
            }
            // Runs for both freshly created and reused views, so the first state is drawn at once.
            open.Refresh(state);
        });
    }

    /// <summary>
    /// Blocks closing the sheet while a bind, undo or create is in progress.
    /// </summary>
    public bool CanDismiss => !_model.State.Value.Busy;

    /// <summary>
    /// Returns true when Enter was consumed; in the Pick and Undone steps it returns false and the
    /// caller keeps handling the key.
    /// </summary>
    public bool OnEnter()
    {
        switch (_model.State.Value.Step)
        {
            case BarcodeBindStep.Confirm:
                // The task is discarded; its result and any error reach the view through the next
                // state.
                _ = _model.BindAsync();
                return true;
            case BarcodeBindStep.Done:
                _model.AddToTicket();
                return true;
            case BarcodeBindStep.NewItem:
                Create();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Only Confirm and NewItem have a previous step; in other steps Back is left to the caller.
    /// </summary>
    public bool OnBack()
    {
        if (_model.State.Value.Step is BarcodeBindStep.Confirm or BarcodeBindStep.NewItem)
        {
            _model.Back();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Controls that have not been created yet send empty strings; the category and VAT chosen with
    /// the chips are sent as they are.
    /// </summary>
    private void Create()
        => _model.CreateAsync(_newName?.Text ?? "", _newPrice?.Text ?? "", _newCategory, _newVat);

    /// <summary>
    /// Rebuilt on every Refresh in the Pick step. With binding disabled a "choose" caption goes
    /// above the cards; with binding enabled an "or bind" caption goes below them, leading into the
    /// search row.
    /// </summary>
    private void RenderOutcomes(BarcodeBindUiState st)
    {
        _outcomes.Children.Clear();
        if (!st.HasOutcomes)
        {
            return;
        }

        if (!st.CanBind)
        {
            var choose = Ux.Caption(_t.Choose);
            choose.Margin = new Thickness(0, 0, 0, 8);
            _outcomes.Children.Add(choose);
        }

        if (st.CanSellByPrice)
        {
            Outcome(
                "pos-barcode-sell-by-price",
                _t.SellByPrice,
                _t.SellByPriceHint,
                () => _model.SellByPrice(),
                st);
        }

        if (st.CanNewItem)
        {
            Outcome(
                "pos-barcode-new-item",
                _t.NewItem,
                _t.NewItemHint,
                () => _model.StartNewItem(),
                st);
        }

        if (st.CanBind)
        {
            var or = Ux.Caption(_t.OrBind);
            or.Margin = new Thickness(0, 4, 0, 0);
            _outcomes.Children.Add(or);
        }
    }

    /// <summary>
    /// Built only once, so only the first state's category and VAT lists are used; later states
    /// reuse the same controls.
    /// </summary>
    private StackPanel Form(BarcodeBindUiState st)
    {
        if (_form != null)
        {
            return _form;
        }

        _newName = Ux.Input(Ux.Id("pos-barcode-new-item-name"), _t.Name, maxLength: 120);
        _newPrice = Ux.Input(Ux.Id("pos-barcode-new-item-price"), _t.Price, decimalInput: true, maxLength: 12);
        // Editing either field clears a shown error.
        _newName.TextChanged += (_, _) => ClearError();
        _newPrice.TextChanged += (_, _) => ClearError();

        // Preselects the first category so a new item has a category unless none are offered.
        _newCategory = st.NewItemCategories?.FirstOrDefault()?.Id;
        RenderCategories(st.NewItemCategories ?? []);
        RenderTax(st.NewItemVat ?? []);

        _form = Ux.Column(
            8d,
            Ux.Caption(PosBarcodeUnknownTexts.Fill(_t.CodeLine, "code", _code)),
            Ux.Labeled(_t.Name, _newName),
            Ux.Labeled(_t.Price, _newPrice),
            Ux.Labeled(_t.Category, _newCategories),
            Ux.Labeled(_t.Tax, _newTax));
        return _form;
    }

    private void ClearError()
    {
        // Skipped while busy, so an error cannot be cleared during a running request, and skipped
        // when there is no error to clear.
        if (_model.State.Value.Error != null && !_model.State.Value.Busy)
        {
            _model.ClearError();
        }
    }

    /// <summary>
    /// Each click stores the id and redraws the whole row, which moves the highlight to the clicked
    /// chip. Test ids use the chip's index, for example "...-category-0" for the first one.
    /// </summary>
    private void RenderCategories(IReadOnlyList<BarcodeNewItemCategory> cats)
    {
        var row = new WrapPanel();
        for (var i = 0; i < cats.Count; i++)
        {
            var category = cats[i];
            var chip = Ux.Chip(
                category.Name,
                category.Id == _newCategory,
                Ux.Id("pos-barcode-new-item-category-" + i.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                () =>
                {
                    _newCategory = category.Id;
                    RenderCategories(cats);
                });
            chip.Margin = new Thickness(0, 0, 6, 6);
            row.Children.Add(chip);
        }
        _newCategories.Content = Ux.Group(
            "pos-barcode-new-item-category",
            row,
            _t.Category);
    }

    /// <summary>
    /// The first chip stands for "no override" (null); one chip follows per VAT token, and its test
    /// id carries the token itself.
    /// </summary>
    private void RenderTax(IReadOnlyList<string> vat)
    {
        var row = new WrapPanel();
        var inherit = Ux.Chip(_t.TaxDefault, _newVat == null, Ux.Id("pos-barcode-new-item-tax-default"), () =>
        {
            _newVat = null;
            RenderTax(vat);
        });
        inherit.Margin = new Thickness(0, 0, 6, 6);
        row.Children.Add(inherit);
        foreach (var token in vat)
        {
            var chip = Ux.Chip(
                PosBarcodeUnknown.VatLabel(token, _t),
                _newVat == token,
                Ux.Id("pos-barcode-new-item-tax-" + token),
                () =>
                {
                    _newVat = token;
                    RenderTax(vat);
                });
            chip.Margin = new Thickness(0, 0, 6, 6);
            row.Children.Add(chip);
        }
        _newTax.Content = Ux.Group("pos-barcode-new-item-tax", row, _t.Tax);
    }

    /// <summary>
    /// Closing by the shell and closing with the sheet's own button both end up in model Dismiss.
    /// </summary>
    public void OnClosed() => _model.Dismiss();
    private void Close() => _model.Dismiss();

    private void Refresh(BarcodeBindUiState st)
    {
        // The pick panel is only visible in the Pick step, and outcome cards are only rebuilt
        // there.
        var picking = st.Step == BarcodeBindStep.Pick;
        _pick.IsVisible = picking;
        if (picking)
        {
            RenderOutcomes(st);
        }

        var bindable = st.CanBind;
        _hint.IsVisible = bindable;
        _searchRow.IsVisible = bindable;
        _list.IsVisible = bindable;
        // The list is redrawn only when picking, binding is allowed and the candidate list
        // changed; a null list is drawn as empty.
        if (picking && bindable && !ReferenceEquals(_shown, st.Candidates))
        {
            RenderList(st.Candidates ?? []);
        }

        // The step area is cleared and refilled on each refresh; the new-item group is cached, so
        // only its reference is added again.
        _step.Children.Clear();
        var itemName = st.Item?.Name ?? "";
        switch (st.Step)
        {
            case BarcodeBindStep.Confirm:
                _step.Children.Add(Ux.Text(PosAppStrings.BarcodeBindConfirm(_code, itemName), "Garvora.Text.Body"));
                break;
            case BarcodeBindStep.Done:
                var done = PosAppStrings.BarcodeBindDone(_code, itemName);
                _step.Children.Add(Ux.Group("pos-bind-barcode-done", ScreenTone.Toned(done, "Pos.SuccessText", "Garvora.Text.Body"), done));
                break;
            case BarcodeBindStep.Undone:
                _step.Children.Add(Ux.Group("pos-bind-barcode-undone", Ux.Text(PosAppStrings.BarcodeBindUndone, "Garvora.Text.Body"), PosAppStrings.BarcodeBindUndone));
                break;
            case BarcodeBindStep.NewItem:
                // True only the first time the form is built, so focus jumps to the name field
                // once and not on every refresh.
                var showForm = _form == null;
                _formGroup ??= Ux.Group("pos-barcode-new-item-form", Form(st), _t.NewItem);
                _step.Children.Add(_formGroup);
                // The form exists at this point because Form(st) was called above when the group
                // was first built.
                _form!.IsEnabled = !st.Busy;
                if (showForm)
                {
                    // Posted so the focus call runs after the new form is in the visual tree.
                    Dispatcher.UIThread.Post(() => _newName?.Focus());
                }
                break;
        }

        _status.Children.Clear();
        if (st.Error is { } error)
        {
            var line = ScreenTone.Error(error, style: "Garvora.Text.Caption");
            line.Margin = new Thickness(0, 8, 0, 0);
            _status.Children.Add(Ux.Group("pos-bind-barcode-error", line, error));
        }

        _search.IsEnabled = !st.Busy;

        // Each step has its own footer buttons; a busy primary button shows an ellipsis and all
        // buttons are disabled until the request ends.
        _footer.Content = st.Step switch
        {
            BarcodeBindStep.Confirm => PosSheet.Actions(
                Ux.Button(PosAppStrings.BarcodeBindBack, Ux.Id("pos-bind-barcode-back"), () => _model.Back(),
                    enabled: !st.Busy),
                Ux.Button(st.Busy ? "…" : PosAppStrings.BarcodeBindBind,
                    Ux.Id("pos-bind-barcode-confirm"), () => _ = _model.BindAsync(),
                    kind: ButtonKind.Primary, enabled: !st.Busy)),
            BarcodeBindStep.NewItem => PosSheet.Actions(
                Ux.Button(_t.Back, Ux.Id("pos-barcode-new-item-back"), () => _model.Back(),
                    enabled: !st.Busy),
                Ux.Button(st.Busy ? "…" : _t.Create, Ux.Id("pos-barcode-new-item-create"), Create,
                    kind: ButtonKind.Primary, enabled: !st.Busy)),
            BarcodeBindStep.Done => PosSheet.Actions(
                Ux.Button(st.Busy ? "…" : PosAppStrings.BarcodeBindUndo, Ux.Id("pos-bind-barcode-undo"), () => _ = _model.UndoAsync(),
                    kind: ButtonKind.Danger, enabled: !st.Busy),
                Ux.Button(PosAppStrings.BarcodeBindAddToTicket, Ux.Id("pos-bind-barcode-add"), _model.AddToTicket,
                    kind: ButtonKind.Primary, enabled: !st.Busy)),
            _ => PosSheet.Actions(
                Ux.Button(PosAppStrings.BarcodeBindClose, Ux.Id("pos-bind-barcode-close"), Close,
                    enabled: !st.Busy)),
        };
    }

    private void RenderList(IReadOnlyList<Garvora.Orders.Hall.CdnMenuItem> items)
    {
        // Stored before drawing so the reference check in Refresh sees this list as already drawn.
        _shown = items;
        _list.Children.Clear();
        if (items.Count == 0)
        {
            _list.Children.Add(Ux.Caption(PosAppStrings.BarcodeBindNoMatches));
            return;
        }
        foreach (var item in items)
        {
            var label = Ux.Text(item.Name, "Garvora.Text.Body", null, false, false);
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            Control content = label;
            // The code chip is only shown for items that already have a non-blank code.
            if (!string.IsNullOrWhiteSpace(item.PosCode))
            {
                content = Ux.Split(label, Ux.Caption(PosAppStrings.BarcodeBindCodeChip(item.PosCode!)));
            }
            var row = Ux.CardButton(
                content,
                Ux.Id("pos-bind-barcode-item"),
                item.Name,
                () => _model.Pick(item));
            row.Margin = new Thickness(0, 0, 0, 6);
            _list.Children.Add(row);
        }
    }

    /// <summary>
    /// Adds one outcome card with a bold title and a hint line, at least 48 high and disabled while
    /// busy.
    /// </summary>
    private void Outcome(string testId, string title, string hint, Action onClick, BarcodeBindUiState st)
    {
        var row = Ux.CardButton(
            Ux.Column(2, Ux.Text(title, "Garvora.Text.Body", bold: true), Ux.Caption(hint)),
            Ux.Id(testId),
            title,
            onClick);
        row.Margin = new Thickness(0, 0, 0, 6);
        row.MinHeight = 48;
        row.IsEnabled = !st.Busy;
        _outcomes.Children.Add(row);
    }
}
