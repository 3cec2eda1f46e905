using Avalonia.Controls;
using Garvora.Auth;
using Garvora.Auth.Screens;
using Garvora.Auth.UI;
using Garvora.UI.Localization;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// ВХОД НА КАССЕ: общий экран входа в оконный кадр.
/// </summary>
public sealed class SignInHost : UserControl
{
	public SignInHost(AuthServices auth, Func<Task> onSignedIn)
	{
		// Options is static, so it is already built before any instance creates its flow.
		Flow = new(new AuthServicesSignInBackend(auth, "windows"), Options)
		{
			Language = GarvoraLanguage.Current,
		};

		// The handler is async void on the event, so an exception from onSignedIn is not seen by
		// the flow.
		Flow.SignedIn += async _ => await onSignedIn();

		Content = new SignInView(Flow, "Garvora POS");
	}

	public SignInFlow Flow { get; }

	/// <summary>Вход сотрудника: код устройства принимается как «device» и «self».</summary>
	public static readonly SignInOptions Options = SignInOptions.Staff with
	{
		DeviceCodeAs = ["device", "self"],
	};
}
