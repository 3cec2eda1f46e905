/*
 * Lazily builds the item-edit and barcode-bind models over one location lookup. Each gets an
 * approval callback that opens the PIN pad with its own request and yields true only when an
 * approval came back, plus storage, sessions, locale and the menu reload action.
 */
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Session;

/// <summary>Правка позиции меню и привязка штрихкода с кассы: с PIN одобряющего, после записи меню перечитывается.</summary>
public sealed partial class PosModels
{
    private PosItemEditModel? _itemEdit;
    private PosBarcodeBindModel? _barcodeBind;

    /// <summary>
    /// Uses the order-taking location first, then the session's current one; null when neither is
    /// known.
    /// </summary>
    private string? MenuLocationId() => (Session.Controller.Taking.Value.Location ?? Session.CurrentLocation)?.Id;

    public PosItemEditModel ItemEdit => _itemEdit ??= new PosItemEditModel(MenuLocationId,
        async item => await Operator.RequestApprovalAsync(new PinPadRequest.ItemEdit(item.Name)) is not null,
        Session.Storage, Session.Auth.Sessions, Session.Controller.RetryMenu, Session.Locale);

    public PosBarcodeBindModel BarcodeBind => _barcodeBind ??= new PosBarcodeBindModel(MenuLocationId,
        () => Session.Controller.Taking.Value.Categories,
        async detail => await Operator.RequestApprovalAsync(new PinPadRequest.BarcodeBind()) is not null,
        Session.Storage, Session.Auth.Sessions, Session.Locale, Session.Controller.RetryMenu);
}
