using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Garvora.RemoteSession.Avalonia;

/// <summary>
/// The popups open over a top level, in the order they opened — what the host walks to find native
/// popup windows. Avalonia 11 keeps no such list, so every popup's opening and closing is followed
/// from the moment this assembly loads.
/// </summary>
public static class OpenedPopupsExtensions
{
  /// <summary>Open popups, oldest first. Touched on the UI thread only.</summary>
  private static readonly List<Popup> Open = [];

  [ModuleInitializer]
  internal static void Follow()
    => Popup.IsOpenProperty.Changed.AddClassHandler<Popup>((popup, e) =>
    {
      Open.Remove(popup);
      if (e.NewValue is true) Open.Add(popup);
    });

  extension(TopLevel top)
  {
    /// <summary>The open popups placed from a control in <paramref name="top"/>.</summary>
    public IReadOnlyList<Popup> OpenedPopups
      => Open.Where(p => TopLevel.GetTopLevel(p.PlacementTarget ?? p) == top).ToList();
  }
}
