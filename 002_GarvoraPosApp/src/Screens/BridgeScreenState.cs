namespace Garvora.Pos.App.Screens;

public enum BridgeScreenLocal { Checking, Found, Missing }

/// <summary>Unpaired: no local bridge and no LAN pairing. Backup: the LAN pairing stands behind a found local bridge.</summary>
public enum BridgeScreenLanNote { None, Unpaired, Backup }

/// <summary>
/// How the bridge settings page lays out: the local bridge's state, whether the LAN part is open and which
/// note it shows. The LAN part opens when the local bridge is missing, when a pairing step is under way,
/// or when a LAN pairing works without a local bridge.
/// </summary>
internal sealed record BridgeScreenState(BridgeScreenLocal Local, bool LanExpanded, BridgeScreenLanNote LanNote)
{
    public static BridgeScreenState Of(int? localPort, bool localChecked, bool paired, bool lanActive)
    {
        var local = localPort.HasValue ? BridgeScreenLocal.Found
            : localChecked ? BridgeScreenLocal.Missing
            : BridgeScreenLocal.Checking;
        var note = !paired && local == BridgeScreenLocal.Missing ? BridgeScreenLanNote.Unpaired
            : paired && local == BridgeScreenLocal.Found ? BridgeScreenLanNote.Backup
            : BridgeScreenLanNote.None;
        return new BridgeScreenState(local, lanActive || local == BridgeScreenLocal.Missing || paired && local != BridgeScreenLocal.Found, note);
    }
}
