namespace Garvora.Pos.Card;

/// <summary>Терминал моста для оплаты картой: id и имя устройства из списка моста, производитель, если мост его назвал.</summary>
public sealed record CardTerminalInfo(string Id, string Name, string? Vendor);

/// <summary>Можно ли сейчас провести карту через терминал моста.</summary>
public enum CardTerminalStatus { Ready, Unreachable }
