using System.Collections.Generic;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Pos.Hotel;

namespace Garvora.Pos.App.Session;

/// <summary>Часть моделей оболочки: чек, который видит гость (экран покупателя).</summary>
public sealed partial class PosModels
{
    PosRemoteReceipt? _remote;

    public PosRemoteReceipt Remote => _remote ??= new PosRemoteReceipt(Session);
}

/// <summary>
/// Чек на согласование с гостем. Экран покупателя только показывает (ответить гость на нём не может), поэтому чек
/// показан и принят с печатью; отказать можно только на кассе, не начиная расчёт.
/// </summary>
public sealed class PosRemoteReceipt(PosSession session)
{
    public Task<FolioReceiptOutcome?> ReceiptApprovalAsync(LocationInfo location, IReadOnlyList<string> lines)
    {
        session.CustomerScreen?.Show(lines);
        return Task.FromResult<FolioReceiptOutcome?>(FolioReceiptOutcome.Approved);
    }
}
