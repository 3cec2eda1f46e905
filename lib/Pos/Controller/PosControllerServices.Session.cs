using Garvora.Pos.Catalog;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Offline;
using Garvora.Pos.Sync;
using Garvora.Sync;

namespace Garvora.Pos.Controller;

public sealed partial class PosControllerServices
{
    /// <summary>Владелец текущего входа; null — входа нет.</summary>
    public Func<CancellationToken, Task<string?>>? OwnerId { get; init; }
    /// <summary>Вид устройства (касса, компактная, настольная).</summary>
    public PosFormFactor FormFactor { get; init; } = PosFormFactor.Cash;
    /// <summary>Есть ли в журнале неотправленная оплата заказа (id заказа): её итог облаку ещё не известен.</summary>
    public Func<string, CancellationToken, Task<bool>>? PaymentUnreconciled { get; init; }
    /// <summary>Команды смены через журнал синхронизации.</summary>
    public Func<ShiftJournalCommands>? ShiftJournal { get; init; }
    /// <summary>Машинная копия облака текущего входа.</summary>
    public SessionLocalCopy? Copy { get; init; }
    /// <summary>Справочник гостей владельца.</summary>
    public GuestDirectory? Guests { get; init; }
    /// <summary>Права ролей владельца.</summary>
    public Func<CancellationToken, Task<PosPermissionsConfig>>? Permissions { get; init; }
    /// <summary>Номера заказов, выданные без облака.</summary>
    public OfflineRefIssuer? OfflineRefs { get; init; }
}

public sealed partial class PosControllerOptions
{
    /// <summary>Тексты кассы.</summary>
    public PosText? Text { get; init; }
}
