using System.Threading.Tasks;
using Avalonia.Controls;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Session
{
    /// <summary>Сбой внешней стороны (облако, терминал): вид, номер карты/операции, текст, действие, подпись повтора, попытка.</summary>
    public sealed record ExternalErrorInfo(string Kind, string Number, string Message, string Action, string RetryLabel, int Attempt);
}

namespace Garvora.Pos.App.Screens
{
    /// <summary>Что выбрал кассир в окне сбоя: повторить или отказаться.</summary>
    public enum ExternalErrorChoice { Retry, Cancel }

    /// <summary>Окно сбоя внешней стороны: что не вышло и «Повторить»; закрыть — отказ.</summary>
    public static class ExternalErrorModal
    {
        public static async Task<ExternalErrorChoice> ShowAsync(Control host, PosSession session, string? title, ExternalErrorInfo info)
        {
            var body = Ux.Column(8, Ux.Banner(info.Message, BannerTone.Error, Ux.Id("pos-external-error-message")));
            if (info.Number.Length > 0) body.Children.Add(Ux.Caption(info.Number));
            var dialog = new GarvoraDialog
            {
                Title = title ?? "⚠",
                Content = body,
                PrimaryText = info.RetryLabel,
                SecondaryText = Garvora.UI.Localization.GarvoraLanguage.Current.StartsWith("ru", System.StringComparison.OrdinalIgnoreCase) ? "Отмена" : "Cancel",
                PrimaryTestId = Ux.Id("pos-external-error-retry"),
                SecondaryTestId = Ux.Id("pos-external-error-cancel"),
            }.TestId("pos-external-error-" + info.Kind);
            return await GarvoraDialogs.ShowAsync(host, dialog) ? ExternalErrorChoice.Retry : ExternalErrorChoice.Cancel;
        }
    }
}
