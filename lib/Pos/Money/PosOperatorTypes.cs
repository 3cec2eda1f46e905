namespace Garvora.Pos.Money;

/// <summary>Защищённое действие, на которое нужен PIN того, кто вправе одобрять.</summary>
public enum ApprovalKind
{
    Discount,
    DiscountOverLimit,
    CheckDiscount,
    Void,
    VoidLine,
    Refund,
    RefundComp,
    Debt,
    Register,
    Vault,
    Override,
    Settings,
    Restriction,
    Print,
    FreePrice,
    ActionPin,
    StaffMeal,
    PaymentAdjust,
    DesignMode,
}

/// <summary>Сотрудник, вошедший на кассу по PIN или бейджу (поверх учётной записи кассы).</summary>
public sealed record PinOperator(string Sub, string Name, string? Role);

/// <summary>Кто работает на кассе по PIN и его права (null — права ещё не известны).</summary>
public sealed record OperatorUiState(PinOperator? Operator, RolePermissions? Permissions);

/// <summary>Зачем открыта панель PIN.</summary>
public abstract record PinPadRequest
{
    /// <summary>Касса заперта; снимает любой PIN сотрудника точки. <see cref="LockedBy"/> — кто запер или почему.</summary>
    public sealed record Lock(string? LockedBy) : PinPadRequest;

    /// <summary>Смена оператора кассы.</summary>
    public sealed record Switch : PinPadRequest;

    /// <summary>Одобрение действия: PIN сотрудника с правом одобрять.</summary>
    public sealed record Approve(ApprovalKind Kind, string? Detail) : PinPadRequest;

    public sealed record ItemEdit(string ItemName) : PinPadRequest;

    public sealed record MenuPeriod : PinPadRequest;

    public sealed record BarcodeBind : PinPadRequest;
}

/// <summary>Панель PIN: запрос (null — закрыта), набранное, ошибка, идёт ли проверка.</summary>
public sealed record PinPadUiState(PinPadRequest? Request, string Value, string? Error, bool Busy)
{
    public static readonly PinPadUiState Closed = new(null, "", null, false);
}

public enum PinPadEntryKind
{
    Pin,
    /// <summary>Магнитная дорожка бейджа (%…? или ;…?).</summary>
    Badge,
    /// <summary>Штрихкод бейджа.</summary>
    Barcode,
}

public sealed record StaffBadgeEntry(PinPadEntryKind Kind, string Value);

/// <summary>Что ввели в панель PIN: короткий PIN, дорожку бейджа или штрихкод бейджа.</summary>
public static class StaffBadge
{
    /// <summary>Длиннее PIN (больше 8 знаков) или с маркером дорожки — это бейдж, а не PIN.</summary>
    public static bool LooksLikeBadge(string value) => Classify(value) is { Kind: not PinPadEntryKind.Pin };

    /// <summary>null — ничего похожего на PIN или бейдж.</summary>
    public static StaffBadgeEntry? Classify(string value)
    {
        var v = value.Trim();
        if (v.Length == 0)
        {
            return null;
        }
        if (v[0] is '%' or ';')
        {
            var end = v.IndexOf('?');
            var body = v[1..(end < 0 ? v.Length : end)].Trim('B', 'b');
            return body.Length > 0 ? new StaffBadgeEntry(PinPadEntryKind.Badge, body) : null;
        }
        if (!v.All(char.IsAsciiLetterOrDigit))
        {
            return null;
        }
        if (v.Length <= 8 && v.All(char.IsAsciiDigit))
        {
            return new StaffBadgeEntry(PinPadEntryKind.Pin, v);
        }
        return new StaffBadgeEntry(PinPadEntryKind.Barcode, v);
    }

    /// <summary>Что уходит в облако на проверку: PIN или номер бейджа без маркеров дорожки.</summary>
    public static string? Credential(string value) => Classify(value)?.Value;
}
