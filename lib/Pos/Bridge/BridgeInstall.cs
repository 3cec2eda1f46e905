namespace Garvora.Pos.Bridge;

/// <summary>Почему касса предлагает поставить мост: печать, фискализация, маркировка или мост на этом
/// компьютере; None — не предлагать.</summary>
public enum BridgeOfferReason { None, Print, Fiscal, Marking, Local }

/// <summary>Кто спросил о мосте: само предложение после входа или кнопка в настройках.</summary>
public enum BridgeNeedTrigger { Offer, Manual }

public enum BridgeInstallStep { Offer, Downloading, Installing, Starting, Checking, Wait, Paired, NeedOwner, Failed }

public enum BridgeInstallFailure { None, Network, Install, Runtime, Identity }

/// <summary>Шаг установки моста, занят ли он, причина сбоя и точка, к которой мост привязался.</summary>
public sealed record BridgeInstallState(BridgeInstallStep Step = BridgeInstallStep.Offer, bool Busy = false,
    BridgeInstallFailure Failure = BridgeInstallFailure.None, string? LocationName = null);
