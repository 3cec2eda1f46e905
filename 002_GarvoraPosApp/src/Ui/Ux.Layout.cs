using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking;
using Garvora.UI.Components;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Ui;

/// <summary>A view value picked for one piece of a sheet; <see cref="Bind"/> builds the piece from it.</summary>
public sealed class PosSelected<T>(T value)
{
    public T Value => value;

    public PosBuilt Bind(Func<T, Control?> build) => new(build(value));
}

/// <summary>A built piece of a sheet; null content — the piece shows nothing.</summary>
public sealed record PosBuilt(Control? Content);

public static partial class Ux
{
    /// <summary>Puts a built piece into its host; an empty piece hides the host. The owner is the sheet the host
    /// lives in: a piece built after the owner left the window is dropped.</summary>
    public static void Watch(ContentControl host, PosBuilt built, Control owner)
    {
        if (owner.IsLoaded && TopLevel.GetTopLevel(owner) is null) return;
        host.Content = built.Content;
        host.IsVisible = built.Content is not null;
    }
}

