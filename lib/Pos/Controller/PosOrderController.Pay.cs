using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Staff;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.PaymentAdjust;

namespace Garvora.Pos.Controller;

/// <summary>Что нужно контроллеру для оплат уже проведённых заказов.</summary>
public sealed partial class PosControllerServices
{
    /// <summary>Записи в облако ({ApiBase}/…); null — облака нет.</summary>
    public MoneyPost? Post { get; init; }
    /// <summary>Чтение из облака ({ApiBase}/…); null — облака нет.</summary>
    public StaffApi? Cloud { get; init; }
    /// <summary>Файл недоведённых смен способа оплаты; null — не сохраняются.</summary>
    public string? PaymentAdjustDebtsPath { get; init; }
}

/// <summary>Смена способа оплаты проведённого чека: заказ из облака, запись смены, чеки коррекции, недоведённые правки на диске.</summary>
public sealed partial class PosOrderController
{
    private static readonly object DebtsGate = new();

    /// <summary>Заказ, как его хранит облако (с оплатами и сменами способа); нет облака или заказа — null.</summary>
    public async Task<JsonObject?> LoadOrderForGateAsync(string orderId, CancellationToken ct)
    {
        if (_services.Cloud is not { } cloud) return null;
        try
        {
            return await cloud.GetAsync("/orders/" + Uri.EscapeDataString(orderId), ct) as JsonObject;
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>Записывает смену способа на заказ; false — облако отказало (заказ не оплачен, суммы нет на способе).</summary>
    public async Task<bool> PaymentAdjustAsync(string orderId, JsonObject body, CancellationToken ct)
    {
        var post = _services.Post ?? throw new HttpRequestException("нет облака");
        try
        {
            await post.PostAsync("/orders/" + Uri.EscapeDataString(orderId) + "/payment-adjust", body, ct);
            return true;
        }
        catch (HttpRequestException e) when (e.StatusCode is { } code && (int)code is >= 400 and < 500)
        {
            return false;
        }
    }

    /// <summary>Смена способа в журнал реестра чеков (аудит).</summary>
    public async Task PaymentAdjustMirrorAsync(JsonObject body, CancellationToken ct)
    {
        try
        {
            if (_services.Post is { } post) await post.PostAsync("/rpc/receipt-payment-adjust", body, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _options.OnError?.Invoke(e, "зеркало смены способа оплаты");
        }
    }

    /// <summary>Чек пары коррекции на ККТ точки.</summary>
    public Task<FiscalSaleOutcome> TerminalCorrectionAsync(string locationId, AdjustDoc doc, CancellationToken ct)
        => _services.Fiscal is { } fiscal
            ? fiscal.SaleAsync(locationId, PosPaymentAdjustFiscal.ReceiptOf(doc), ct)
            : Task.FromResult(new FiscalSaleOutcome(false, null, null, "нет ККТ"));

    /// <summary>Кассир у смены способа: тот, кто может одобрять, меняет сам; остальным нужен PIN.</summary>
    public AdjustOperator PaymentAdjustOperatorOf(RolePermissions? permissions, string? sub)
    {
        var can = permissions?.CanApprove == true;
        var roles = new List<string>();
        if (permissions is { Role.Length: > 0 }) roles.Add(permissions.Role);
        if (can) roles.Add(AdjustOperator.AdjustRole);
        return new AdjustOperator(can, sub, roles);
    }

    /// <summary>Недоведённые смены способа точки (все — когда точка не дана).</summary>
    public IReadOnlyList<PaymentAdjustDebt> PaymentAdjustDebts(string? locationId)
        => ReadDebts().Where(d => locationId is null || d.LocationId == locationId).ToList();

    /// <summary>Сохраняет правку до первого документа; false — записать не удалось.</summary>
    public bool SavePaymentAdjustDebt(PaymentAdjustDebt debt)
    {
        try
        {
            WriteDebts(ReadDebts().Where(d => d.OpId != debt.OpId).Append(debt).ToList());
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _options.OnError?.Invoke(e, "сохранение смены способа оплаты");
            return false;
        }
    }

    public void RemovePaymentAdjustDebt(string opId)
    {
        try
        {
            WriteDebts(ReadDebts().Where(d => d.OpId != opId).ToList());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _options.OnError?.Invoke(e, "снятие смены способа оплаты");
        }
    }

    private List<PaymentAdjustDebt> ReadDebts()
    {
        lock (DebtsGate)
        {
            var path = _services.PaymentAdjustDebtsPath;
            if (path is null || !File.Exists(path)) return [];
            try
            {
                return JsonSerializer.Deserialize<List<PaymentAdjustDebt>>(File.ReadAllText(path)) ?? [];
            }
            catch (JsonException e)
            {
                _options.OnError?.Invoke(e, "файл смен способа оплаты не читается");
                return [];
            }
        }
    }

    private void WriteDebts(List<PaymentAdjustDebt> debts)
    {
        lock (DebtsGate)
        {
            var path = _services.PaymentAdjustDebtsPath ?? throw new InvalidOperationException("нет файла смен способа оплаты");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(debts));
            File.Move(tmp, path, true);
        }
    }
}
