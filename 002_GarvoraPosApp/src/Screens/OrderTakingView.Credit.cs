namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    /// <summary>Сколько живёт счёт гостя на фишке, прежде чем его перечитать.</summary>
    private static readonly TimeSpan CreditTtl = TimeSpan.FromMinutes(2);
}
