using Avalonia.Controls;
using Avalonia.Threading;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

public sealed partial class PosShell
{
    /// <summary>Короткий лист после окна, которое ещё закрывается: откроется, когда очередь UI дойдёт до него.</summary>
    public void PostSheet(Control content) =>
        Dispatcher.UIThread.Post(() => Open(content, "post-sheet", SheetPlacement.Center, 360));
}
