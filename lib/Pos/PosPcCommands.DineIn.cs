namespace Garvora.Pos;

public static partial class PosPcCommands
{
    /// <summary>Команда «в зале / с собой»: зал ↔ самовывоз; у доставки переключать нечего (null).</summary>
    public static string? DineInNext(string? orderType) => orderType switch
    {
        "dine-in" => "pickup",
        "pickup" => "dine-in",
        _ => null,
    };
}
