namespace Garvora.Pos.Money;

/// <summary>Откуда кассир идёт к оплате мимо листа: QR-оплата или деление поровну.</summary>
public enum PrecheckEntry { QrPay, EqualSplit }
