using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Garvora.Auth;
using Garvora.Auth.Screens;
using Garvora.Auth.UI;
using Garvora.UI.Localization;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// POS sign-in host: the shared <see cref="SignInView"/> driven by a
/// <see cref="SignInFlow"/> built over the platform's <see cref="AuthServices"/>.
/// </summary>
public sealed class SignInHost : UserControl
{
    /// <summary>Staff sign-in options; the device-code identities are
    /// <c>device</c> and <c>self</c>.</summary>
    public static readonly SignInOptions Options = SignInOptions.Staff with
    {
        DeviceCodeAs = new[] { "device", "self" },
    };

    /// <summary>
    /// Options is static, so every host shares the same staff options.
    /// </summary>
    public SignInHost(AuthServices auth, Func<SignedInEvent, Task> onSignedIn)
    {
        Flow = new SignInFlow(new AuthServicesSignInBackend(auth, "linux", null), Options)
        {
            // Follows the persisted language.
            Language = GarvoraLanguage.Current,
        };
        // The host callback is awaited inside the handler, so its work finishes before this
        // handler returns.
        Flow.SignedIn += async e => await onSignedIn(e);
        Content = new SignInView(Flow, "Garvora POS");
    }

    public SignInFlow Flow { get; }
}
