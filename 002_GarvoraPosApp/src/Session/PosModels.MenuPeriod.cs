/*
 * Lazily builds the menu-period model from storage, the brand's data bucket, the owner id, the
 * location, a PIN approval callback and the menu reload action.
 */
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Session;

/// <summary>Периоды меню точки: лист переключения (с PIN одобряющего), после записи меню перечитывается.</summary>
public sealed partial class PosModels
{
    private PosMenuPeriodModel? _menuPeriod;

    /// <summary>
    /// The location is passed as id and time zone, or null when no location is known.
    /// </summary>
    public PosMenuPeriodModel MenuPeriod => _menuPeriod ??= new PosMenuPeriodModel(Session.Storage,
        () => Session.Auth.Sessions.Brand.DataBucket,
        ct => Session.Auth.Sessions.CurrentOwnerIdAsync(ct),
        () => (Session.Controller.Taking.Value.Location ?? Session.CurrentLocation) is { } l ? (l.Id, l.Timezone) : null,
        async detail => await Operator.RequestApprovalAsync(new PinPadRequest.MenuPeriod()) is not null,
        Session.Controller.RetryMenu);
}
