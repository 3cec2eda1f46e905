namespace Garvora.Pos.Taking;

public sealed partial record PosTicketCustomer
{
    /// <summary>Открытая вкладка окна клиента (0 — карточка).</summary>
    public int Tab { get; set; }
    /// <summary>Вкладка для полосы вкладок (та же, что <see cref="Tab"/>).</summary>
    public int Tab2 => Tab;
    /// <summary>Покупки клиента на этой кассе (по заказам точки).</summary>
    public PosDirectoryView Sold { get; init; } = PosDirectoryView.Empty;
}
