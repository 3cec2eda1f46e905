using System.Threading.Tasks;
using Avalonia.Controls;
using Garvora.Pos.App.Design.Blocks;
using Garvora.Pos.Controller;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>Вид для листа геометрии: геометрия точки с настройкой профиля; задан ли на этой кассе
    /// свой масштаб и своя сторона чека (они перекрывают настройку).</summary>
    internal (PosViewSettings View, bool OnAbove, bool OnMenu) DesignGeometryState() =>
        (WithDesignGeometry(Ctl.Taking.Value.View), Session.Prefs.UiScaleChoice is not null, Session.Prefs.TicketSideChoice is not null);

    /// <summary>Меню сейчас для листа плиток; задан ли на этой кассе свой вид меню.</summary>
    internal (PosDesignCatalogNow Now, bool DeviceOwn) DesignCatalogNow()
    {
        var view = WithDesignGeometry(Ctl.Taking.Value.View);
        return (PosDesignCatalogRules.Now(PosDesignGeometryRules.DesignBlock(view, PosDesignCatalogRules.Block), view.TileLook, Session.Prefs.Layout),
            Session.Prefs.LayoutChoice is not null);
    }

    private sealed partial class SharedTerminalChoice
    {
        /// <summary>Дальше с общим чеком: изменения сохранённого заказа уходят на кухню (как «только
        /// изменения» в вопросе после сохранения).</summary>
        internal Task ProceedAsync() => Ui.Kitchen.PosKitchenClient.SendRequestAsync(
            View.Session.Auth, View.Session.KitchenPrint?.CurrentBaseUrl, OrderId, "server-amendment");
    }
}
