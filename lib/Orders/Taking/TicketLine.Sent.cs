namespace Garvora.Orders.Taking;

public sealed partial record TicketLine
{
    /// <summary>Строка уже ушла на кухню (у неё есть состояние кухни).</summary>
    public bool HasSent => WorkflowStatus is not null;
}
