namespace Garvora.Pos.App.Screens;

public sealed partial class SupportDiagSelfView
{
    /// <summary>Обращение с кассы: контроллер диагностики сессии; часть моста — если мост кассе известен.</summary>
    private SupportDiagSelfView(PosShell shell)
        : this(shell, shell.Session.Diag.Controller, shell.Session.Diag.Controller.WillSendBridge)
    {
    }
}
