using Garvora.Auth.Canon;

namespace Garvora.Orders.Pay;

/// <summary>Ход оплаты заказа после подтверждения: отправка, отказ (с текстом) или оплачено.</summary>
public abstract record PaymentProgress
{
    public sealed record Sending : PaymentProgress;

    public sealed record Failed(string Error) : PaymentProgress;

    /// <summary>
    /// Оплачено. <see cref="FiscalText"/> — строка о фискальном чеке (null — чек не пробивался);
    /// <see cref="FiscalOk"/>: true — пробит, false — ошибка ККТ, null — пропущен. <see cref="ReceiptRecorded"/>:
    /// false — облако оплату не записало. <see cref="Canon"/> — что облако подтвердило (null — ответа ещё нет: без
    /// связи или запись не дошла).
    /// </summary>
    public sealed record Done(double Total, double Tip, string Method, string? FiscalText = null, bool? FiscalOk = null,
        bool? ReceiptRecorded = null, CanonOutcome? Canon = null) : PaymentProgress;
}
