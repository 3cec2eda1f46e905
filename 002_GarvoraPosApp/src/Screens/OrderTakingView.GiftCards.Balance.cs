/*
 * Shows a read-only gift card balance lookup. A number, typed or scanned, is normalized through
 * PosScanDisplay.Code and sent to the controller. The result of CheckGiftCardBalanceAsync chooses
 * the view: a found balance, a busy refusal, or a server-down warning with a recheck button. Any
 * other result falls through to GiftCardBalanceAsync. A checking flag and the disabled button
 * allow only one lookup at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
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
/// Проверка баланса подарочной карты.
/// </summary>
public sealed partial class OrderTakingView
{
    /// <summary>Баланс карты: номер (штрих-код или вручную) → проверка → остаток.
    /// Только чтение.</summary>
    private async Task OpenGiftCardBalanceAsync()
    {
        var location = _ui.Location ?? Session.CurrentLocation;
        if (location == null) return;
        var t = FeatTexts;
        var tl = PosGiftCardLoadTexts.ForLocale(Session.Locale);
        // The currency comes from the location, or else from the session by location id.
        var cur = location.Currency ?? Session.CurrencyOf(location.Id);
        var number = Ux.Input(Ux.Id("pos-giftcard-balance-number"), t.GcNumber, "", false, false, 40);

        var result = new ContentControl { IsTabStop = false, Focusable = false };
        var checking = false;
        // Declared first so the button's own handler can disable and re-enable it.
        Button check = null!;
        check = Ux.Button(t.GcCheck, Ux.Id("pos-giftcard-balance-check"), async () =>
        {
            // Ignores repeat presses, such as Enter, while a lookup is running.
            if (checking) return;
            result.Content = null;
            // The normalized number is written back into the field. An invalid number shows a
            // banner and sends no request.
            try { number.Text = PosScanDisplay.Code(number.Text); }
            catch (PosValidationException ex) { result.Content = RefusalBanner(ex.Message); return; }
            checking = true;
            check.IsEnabled = false;
            try
            {
                result.Content = await Ctl.CheckGiftCardBalanceAsync(number.Text) switch
                {
                    FiscalFirstSell.Found f => Ux.Group("pos-giftcard-balance-result",
                        BalanceBox(t, f.Outcome, cur)),
                    FiscalFirstSell.Busy => RefusalBanner(tl.Busy),
                    FiscalFirstSell.ServerDown => Ux.Group("pos-giftcard-balance-down",
                        new StackPanel { Spacing = 10 }.With(s =>
                        {
                            s.Children.Add(Ux.Banner(t.GcDown, BannerTone.Warning));
                            // Recheck runs the main button's command again, so it goes through the
                            // same guard.
                            s.Children.Add(Ux.Button(t.GcCheck, Ux.Id("pos-giftcard-balance-recheck"),
                                () => check.Command?.Execute(null), ButtonKind.Primary));
                        })),
                    _ => BalanceBox(t, await Ctl.GiftCardBalanceAsync(number.Text), cur),
                };
            }
            catch (PosValidationException ex) { result.Content = RefusalBanner(ex.Message); }
            catch { result.Content = RefusalBanner(t.GcUnknown); }
            finally
            {
                checking = false;
                check.IsEnabled = true;
            }
        }, ButtonKind.Primary);
        check.Margin = new Thickness(8, 0, 0, 0);
        var row = new DockPanel { LastChildFill = true };
        // The number field fills the space left of the button because it is the last child added.
        DockPanel.SetDock(check, Dock.Right);
        row.Children.Add(check);
        row.Children.Add(number);
        // Editing the number clears any previous result.
        number.TextChanged += (_, _) => result.Content = null;
        // Enter в поле номера — та же проверка.
        number.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        { if (e.Key == Key.Enter && check.IsEnabled) check.Command?.Execute(null); },
            RoutingStrategies.Tunnel);

        var body = Ux.Column(10);
        body.Children.Add(Ux.Labeled(t.GcNumber, row));
        var note = Ux.Caption(t.GcReadOnly);
        note.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(note);
        body.Children.Add(result);

        var dlg = new GarvoraDialog
        {
            Title = t.GiftCardBalance, Content = body,
            PrimaryText = t.Close, ShowSecondary = false,
            PrimaryTestId = Ux.Id("pos-giftcard-balance-close"),
        }.TestId("pos-giftcard-balance-modal");
        Dispatcher.UIThread.Post(() => number.Focus());
        await GarvoraDialogs.ShowAsync(this, dlg);
    }

    private static Control BalanceBox(
        PosFeatureCommandsTexts t, PosFeatureCommands.BalanceOutcome.Ok ok, string cur)
    {
        var sp = new StackPanel();
        var head = PosFeatureCommandsTexts.Fill(t.GcBalanceOf, "last4", ok.Last4);
        sp.Children.Add(Ux.Text(head, "Garvora.Text.Body", bold: true));
        // The balance is held in minor units and divided by 100; for example, 12345 becomes 123.45
        // before formatting.
        var money = Ux.Price(ok.BalanceMinor / 100d, cur);
        sp.Children.Add(Ux.Text(money, "Garvora.Text.Title", bold: true));
        return Ux.Group("pos-giftcard-balance-result", MoneyUx.ToneBox(sp, BannerTone.Success), head + ": " + money);
    }
}
