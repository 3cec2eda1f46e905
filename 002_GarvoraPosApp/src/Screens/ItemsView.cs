using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Core.Money;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Ui.Tiles;
using Garvora.Pos.Controller;
using System;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// One row of the flattened section list.
/// </summary>
internal readonly record struct VirtualRow(
    VirtualRowKind Kind,
    int Section,
    int Start,
    int Count,
    string Shape);

/// <summary>
/// One section of the list: its item count, whether it has a header, and the shape of each item.
/// </summary>
internal sealed record VirtualSection(
    int Count,
    bool Header,
    Func<int, int> ItemShape);
