using System.Globalization;
using Avalonia.Automation;
using Avalonia.Controls;

namespace Garvora.Pos.App.Ui;

public static partial class Ux
{
    /// <summary>A moment in local time: the clock alone for today, the day and month before it otherwise.</summary>
    public static string Stamp(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        return local.Date == DateTime.Today
            ? local.ToString("HH:mm", CultureInfo.CurrentCulture)
            : local.ToString("dd.MM HH:mm", CultureInfo.CurrentCulture);
    }

    /// <summary>A check box with a label; <paramref name="changed"/> gets the new state on every toggle.</summary>
    public static CheckBox Checkbox(string label, string? testId, bool isChecked, Action<bool> changed)
    {
        var box = new CheckBox { Content = label, IsChecked = isChecked };
        box.IsCheckedChanged += (_, _) => changed(box.IsChecked == true);
        if (testId is not null) AutomationProperties.SetAutomationId(box, testId);
        AutomationProperties.SetName(box, label);
        return box;
    }
}
