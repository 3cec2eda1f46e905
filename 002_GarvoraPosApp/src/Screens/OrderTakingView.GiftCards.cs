using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.GiftCardLoad;
using Garvora.Pos.Scan;
using Garvora.Pos.Service.FeatureCommands;
using Garvora.UI.Controls;
using Bv = Garvora.Pos.App.Ui.Ux.BadgeValue;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Подарочные карты на кассе: пополнение карты из командной палитры.
/// </summary>
public sealed partial class OrderTakingView
{
    /// <summary>Модель пополнения; создаётся лениво из моделей смены, карты и оператора.</summary>
    private Session.PosGiftCardLoadModel GcLoad => _gcLoad ??= new Session.PosGiftCardLoadModel(
        Session, _shell.Models.Shift, _shell.Models.Card, _shell.Models.Operator);
    /// <summary>Тексты пополнения на языке устройства.</summary>
    private PosGiftCardLoadTexts GcLoadTexts
        => PosGiftCardLoadTexts.ForLocale(Session.Locale);

    /// <summary>Команда «Пополнить» общей командной палитры.</summary>
    private PosCommandHandler GiftCardLoadCommands() => new(
        c => c.With("giftCardLoad.on", true).With("giftCardLoad.busy", _gcLoad?.Busy.Value ?? false),
        id => id == "giftCardLoad" ? "💳 " + GcLoadTexts.Command : null,
        id =>
        {
            // Only "giftCardLoad" is handled. The busy fact reads _gcLoad without creating the
            // model, so it is false until the first use.
            if (id != "giftCardLoad") return false;
            CloseTicketSheet();
            // The ticket sheet is closed first, and the dialog is not awaited.
            _ = OpenGiftCardLoadAsync();
            return true;
        }, null);
}
