using System.IO;
using Garvora.Pos.Card;
using Garvora.Pos.Host;

namespace Garvora.Pos.App.Session;

/// <summary>Часть моделей оболочки: оплата картой через терминал моста, журнал списаний в папке данных кассы.</summary>
public sealed partial class PosModels
{
    PosCardModel? _card;

    public PosCardModel Card => _card ??= new PosCardModel(Session.Bridge, Path.Combine(Session.DataRoot, "card-charges.json"),
        new OrderPaymentsApi(Session.Auth.Sessions, Session.Auth.Http));
}
