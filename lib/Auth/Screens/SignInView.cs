/*
 * Draws the sign-in screen from SignInFlow state: each Changed event posts a full rebuild to the
 * UI thread, and the current step decides which fields and buttons appear. Button clicks call back
 * into the flow, whose next Changed event redraws the screen. While the flow is busy a progress
 * bar is added and the controls are locked, and the last error is shown below them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Garvora.Auth.Screens;

/// <summary>
/// Экран входа: заголовок и шаг <see cref="SignInFlow"/> — e-mail, код из письма или код устройства;
/// перестраивается при каждом изменении потока.
/// </summary>
public sealed class SignInView : UserControl
{
    private readonly SignInFlow _flow;
    private readonly string _title;

    public SignInView(SignInFlow flow, string title)
    {
        _flow = flow;
        _title = title;
        // Поток может сообщить об изменении из фона (опрос кода устройства).
        flow.Changed += () => Dispatcher.UIThread.Post(Build);
        // The first build runs at once, so the control has content before the flow raises any
        // event.
        Build();
    }

    /// <summary>
    /// Builds a full-width button with a fixed Name; primary buttons get the accent style class.
    /// </summary>
    private static Button Action(string text, string name, Action click, bool primary = false)
    {
        var b = new Button { Content = text, Name = name, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        if (primary)
        {
            b.Classes.Add("accent");
        }
        b.Click += (_, _) => click();
        return b;
    }

    private void Build()
    {
        var t = _flow.Texts;
        var panel = new StackPanel { Spacing = 12, Width = 360, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = _title, FontSize = 28, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });

        switch (_flow.Step)
        {
            case SignInStep.Email:
                // The e-mail box is prefilled from the flow, so after Back the last address that
                // was sent a code appears again.
                var email = new TextBox { Name = "signin-email", Watermark = t.Email, Text = _flow.Email };
                panel.Children.Add(email);
                // The task is discarded: RunAsync turns auth failures into the flow's Error, and
                // the rebuild then shows it.
                panel.Children.Add(Action(t.SendCode, "signin-send-code", () => _ = _flow.SendCodeAsync(email.Text ?? ""), true));
                foreach (var who in _flow.Options.DeviceCodeAs)
                {
                    // One button is added per DeviceCodeAs entry; a key missing from DeviceAs is
                    // shown as the raw key, and an empty list shows no device buttons.
                    panel.Children.Add(Action(t.DeviceAs.GetValueOrDefault(who, who), "signin-device-" + who, () => _ = _flow.StartDeviceAsync(who)));
                }
                if (_flow.CanSocial)
                {
                    panel.Children.Add(Action(t.Social, "signin-social", _flow.StartSocial));
                }
                break;
            case SignInStep.Code:
                panel.Children.Add(new TextBlock { Text = string.Format(t.CodeSentTo, _flow.Email), TextWrapping = TextWrapping.Wrap });
                var code = new TextBox { Name = "signin-code", Watermark = t.Code };
                panel.Children.Add(code);
                panel.Children.Add(Action(t.SignIn, "signin-verify", () => _ = _flow.VerifyCodeAsync(code.Text ?? ""), true));
                panel.Children.Add(Action(t.Back, "signin-back", _flow.Back));
                break;
            // Without a device code, this step draws only the title, the progress bar and the
            // error.
            case SignInStep.Device when _flow.Device is { } device:
                panel.Children.Add(new TextBlock { Text = string.Format(t.DeviceHint, device.VerificationUri), TextWrapping = TextWrapping.Wrap });
                panel.Children.Add(new SelectableTextBlock { Text = device.UserCode, Name = "signin-user-code", FontSize = 36, FontFamily = FontFamily.Parse("monospace"), HorizontalAlignment = HorizontalAlignment.Center });
                panel.Children.Add(Action(t.Cancel, "signin-cancel", _flow.Back));
                break;
        }

        if (_flow.Busy)
        {
            panel.Children.Add(new ProgressBar { IsIndeterminate = true });
        }
        if (_flow.Error is { } error)
        {
            panel.Children.Add(new TextBlock { Text = error, Name = "signin-error", Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap });
        }
        // While the flow is busy every input element in the panel is disabled, so a second request
        // cannot start until the running one ends.
        foreach (var c in panel.Children.OfType<InputElement>())
        {
            c.IsEnabled = !_flow.Busy;
        }
        Content = new Border { Padding = new Thickness(24), Child = panel };
    }
}
