namespace Garvora.Pos.Catalog;

/// <summary>
/// Как работает касса: у стойки (оплата сразу) или со столами (чек уходит на кухню, оплата потом). Имена Hall,
/// DineIn, Salon, Restaurant — тот же режим столов, ForHere — режим стойки; Off — режим не выбран.
/// </summary>
public enum PosServiceMode
{
    Off,
    Counter,
    Table,
    Hall = Table,
    DineIn = Table,
    Salon = Table,
    Restaurant = Table,
    ForHere = Counter,
}
