namespace Garvora.Pos.Taking;

/// <summary>Можно ли менять отправленную строку: свободно, с подтверждением (администратор зала) или нельзя.</summary>
public enum PosSentLineMark
{
    None,
    Guarded,
    Locked,
}

public static partial class PosTicketBlocks
{
    /// <summary>
    /// Замок строки: без замка в настройках экрана и для строк, добавленных на этой кассе сейчас, — свободно; строки
    /// сохранённого заказа (не черновика) и строки под напечатанным пречеком — администратору зала с подтверждением,
    /// остальным — нельзя.
    /// </summary>
    public static PosSentLineMark LineMark(bool lockOn, bool editingExisting, bool sessionLine, bool hallAdmin, bool precheckHolds) =>
        !lockOn || sessionLine ? PosSentLineMark.None
        : editingExisting || precheckHolds ? hallAdmin ? PosSentLineMark.Guarded : PosSentLineMark.Locked
        : PosSentLineMark.None;
}
