using Garvora.Pos.Service.FeatureCommands;

namespace Garvora.Pos.Money;

/// <summary>
/// Ответ облака подарочных карт на проверку карты: найдена (остаток), занята идущей записью, облако не отвечает.
/// Карту облако не знает — null: тогда остаток читают по журналу карт.
/// </summary>
public abstract record FiscalFirstSell
{
    public sealed record Found(PosFeatureCommands.BalanceOutcome.Ok Outcome) : FiscalFirstSell;
    public sealed record Busy : FiscalFirstSell;
    public sealed record ServerDown : FiscalFirstSell;
}
