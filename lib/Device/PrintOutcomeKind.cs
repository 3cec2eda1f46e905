namespace Garvora.Device;

/// <summary>Итог печати документа: напечатан, поставлен в очередь (принтер занят/недоступен), не вышел.</summary>
public enum PrintOutcomeKind { Failed, Ok, Queued }
