namespace Garvora.Pos.Taking;

/// <summary>Клиент на чеке: телефон и имя (имя может быть не известно).</summary>
public sealed partial record PosTicketCustomer(string Phone, string? Name)
{
    /// <summary>Цифры телефона.</summary>
    public string Digits => PosCustomer.Digits(Phone);
}

/// <summary>Телефон клиента: цифры, проверка, маска для экрана.</summary>
public static class PosCustomer
{
    public static string Digits(string? phone) => string.Concat((phone ?? "").Where(char.IsAsciiDigit));

    /// <summary>Телефон годится: от 7 до 15 цифр (с кодом страны или без).</summary>
    public static bool PhoneOk(string? phone) => Digits(phone).Length is >= 7 and <= 15;

    /// <summary>Маска для экрана: видны только последние четыре цифры ("•••• 0199").</summary>
    public static string Mask(string? phone)
    {
        var d = Digits(phone);
        return d.Length <= 4 ? d : "•••• " + d[^4..];
    }
}
