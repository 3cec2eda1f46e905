using System;

namespace Garvora.RemoteSession.Avalonia;

/// <summary>
/// Bindings from an Avalonia shell to a <see cref="RemoteCommandHost"/>: what is showing, where
/// the back stack stands, how to pop, and whether the device is able to grant.
/// </summary>
public sealed record AvaloniaHostOptions
{
    /// <summary>Current screen (empty when none). Bound by the app to its navigation.</summary>
    public required Func<string> Screen { get; init; }

    /// <summary>True at the bottom of the back stack.</summary>
    public required Func<bool> AtRoot { get; init; }

    /// <summary>Pops one entry like the device's BACK key.</summary>
    public required Func<bool> Back { get; init; }

    /// <summary>False on a device that can't grant claims.</summary>
    public required Func<bool> Secure { get; init; }
}
