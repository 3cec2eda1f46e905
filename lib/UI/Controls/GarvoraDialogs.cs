using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Garvora.UI.Strings;
using Garvora.UI.Theme;

namespace Garvora.UI.Controls;

/// <summary>Opening dialogs over the screen a control sits on, and the common ready-made ones.</summary>
public static class GarvoraDialogs
{
    /// <summary>
    /// Shows the dialog over <paramref name="anchor"/>'s screen; true when it closed through the
    /// primary button. A control outside any screen gets the dialog in a window of its own.
    /// </summary>
    public static Task<bool> ShowAsync(Visual anchor, GarvoraDialog dialog)
    {
        if (DialogHost.For(anchor) is { } host)
            return host.Show(dialog);
        return ShowInWindowAsync(anchor, dialog);
    }

    /// <summary>A wrapped body text for a dialog.</summary>
    public static Control Message(string text)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
        return block.Pos("Pos.Text.Body");
    }

    /// <summary>A yes/no for something that can't be undone: the confirm button is a danger button.</summary>
    public static Task<bool> ConfirmIrreversibleAsync(Visual anchor, string title, string message, string confirmText,
        string? automationId = null) =>
        ShowAsync(anchor, new GarvoraDialog
        {
            Title = title,
            Content = Message(message),
            PrimaryText = confirmText,
            SecondaryText = UiStrings.Cancel,
            IsDestructive = true,
            PrimaryTestId = automationId is null ? null : automationId + "-ok",
            SecondaryTestId = automationId is null ? null : automationId + "-cancel",
        }.TestId(automationId));

    /// <summary>A message with one OK button.</summary>
    public static Task AlertAsync(Visual anchor, string title, string message, string? automationId = null) =>
        ShowAsync(anchor, new GarvoraDialog
        {
            Title = title,
            Content = Message(message),
            PrimaryText = UiStrings.Ok,
            PrimaryTestId = automationId is null ? null : automationId + "-ok",
        }.TestId(automationId));

    /// <summary>Asks for a text in <paramref name="box"/> shown inside <paramref name="content"/>; null when cancelled.</summary>
    public static async Task<string?> AskTextAsync(Visual anchor, Control content, TextBox box, string okText, string cancelText)
    {
        var ok = await ShowAsync(anchor, new GarvoraDialog { Content = content, PrimaryText = okText, SecondaryText = cancelText });
        return ok ? box.Text ?? "" : null;
    }

    private static async Task<bool> ShowInWindowAsync(Visual anchor, GarvoraDialog dialog)
    {
        var scaffold = new ScreenScaffold { ShowHeader = false };
        var window = new Window
        {
            Title = dialog.Title ?? "",
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = scaffold,
            MinWidth = 360,
            MinHeight = 200,
        };
        var result = scaffold.Dialogs.Show(dialog);
        _ = result.ContinueWith(_ => window.Close(), TaskScheduler.FromCurrentSynchronizationContext());
        if (TopLevel.GetTopLevel(anchor) is Window owner)
            await window.ShowDialog(owner);
        else
            window.Show();
        return await result;
    }
}

public static class ControlExtensions
{
    /// <summary>Stamps the automation id tests find the control by; null leaves it as it is.</summary>
    public static T TestId<T>(this T control, string? id) where T : Control
    {
        if (id is not null)
            AutomationProperties.SetAutomationId(control, id);
        return control;
    }
}
