using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial record TakingUi
{
    /// <summary>Клиент чека; null — не привязан.</summary>
    public PosTicketCustomer? Customer { get; init; }
}

/// <summary>Клиент чека: привязать, отвязать, последний привязанный этим сотрудником.</summary>
public sealed partial class PosOrderController
{
    private readonly Dictionary<string, PosTicketCustomer> _lastCustomer = new(StringComparer.Ordinal);

    /// <summary>Привязывает клиента к чеку; ответ — текст отказа или null.</summary>
    public Task<string?> AttachCustomerAsync(PosTicketCustomer customer, string? operatorSub, CancellationToken ct = default)
    {
        var t = Taking.Value;
        var texts = PosCustomerTexts.ForLocale(t.Locale);
        if (!PosCustomer.PhoneOk(customer.Phone)) return Task.FromResult<string?>(texts.PhoneInvalid);
        if (t.Submitting) return Task.FromResult<string?>(texts.Fill(texts.Locked, null));
        // Телефон без имени — гость справочника с этим телефоном (привязанный на кассе или из облака) со своим именем.
        var c = (string.IsNullOrWhiteSpace(customer.Name) ? KnownCustomer(customer.Phone) : null)
            ?? new PosTicketCustomer(customer.Phone.Trim(), string.IsNullOrWhiteSpace(customer.Name) ? null : customer.Name.Trim());
        Set(x => x with { Customer = c });
        lock (_lastCustomer) _lastCustomer[operatorSub ?? ""] = c;
        lock (_customerBook) _customerBook.Insert(0, (c, DateTimeOffset.UtcNow));
        return Task.FromResult<string?>(null);
    }

    /// <summary>Гость справочника с именем и с цифрами этого телефона; null — такого нет.</summary>
    private PosTicketCustomer? KnownCustomer(string phone)
    {
        lock (_customerBook)
            return _customerBook.Select(e => e.Customer).Concat(_cloudGuests).FirstOrDefault(g =>
                !string.IsNullOrWhiteSpace(g.Name) && PosCustomer.Digits(g.Phone) == PosCustomer.Digits(phone));
    }

    /// <summary>Отвязывает клиента; ответ — текст отказа или null.</summary>
    public Task<string?> DetachCustomerAsync(CancellationToken ct = default)
    {
        var t = Taking.Value;
        var texts = PosCustomerTexts.ForLocale(t.Locale);
        if (t.Customer is null) return Task.FromResult<string?>(texts.Fill(texts.NoneOnTicket, null));
        if (t.Submitting) return Task.FromResult<string?>(texts.Fill(texts.Locked, null));
        Set(x => x with { Customer = null });
        return Task.FromResult<string?>(null);
    }

    /// <summary>Последний клиент, которого этот сотрудник привязывал на этой кассе; null — не было.</summary>
    public PosTicketCustomer? LastCustomer(string? operatorSub)
    {
        lock (_lastCustomer) return _lastCustomer.GetValueOrDefault(operatorSub ?? "");
    }
}
