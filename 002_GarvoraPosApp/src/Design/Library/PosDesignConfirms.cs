using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Strings;

namespace Garvora.Pos.App.Design.Library;

/// <summary>"Descartar N cambios y salir" — mismo texto que el sello del modo.
/// Acciones por <c>OnEnter</c> (Enter = seguir editando): el panel lo crean los atajos
/// del shell sin foco propio, así que un botón por defecto jamás recibiría la
/// tecla.</summary>
public sealed class PosDesignDiscardConfirm : UserControl, IPosSheet
{
    private readonly PosDesignLibrary _lib;
    private readonly Action _closed;

    public PosDesignDiscardConfirm(PosDesignLibrary lib, int changes, Action discard, Action closed)
    {
        _lib = lib;
        _closed = closed;
        var body = Ux.Text(PosAppStrings.DesignModeDiscardTitle(changes),
            "Garvora.Text.Body", null, false, wrap: true);
        body.TextWrapping = TextWrapping.Wrap;
        // El destructivo, rojo por jerarquía y no por invitación (el Primario es
        // "seguir editando").
        var doDiscard = Ux.Button(PosAppStrings.DesignModeDiscardOk,
            "pos-dm-cb-discard-ok",
            () => { lib.Shell.Close(this); discard(); }, ButtonKind.Danger, true);
        var stay = Ux.Button(PosAppStrings.DesignModeExitStay, "pos-dm-cb-discard-stay",
            () => lib.Shell.Close(this), ButtonKind.Primary, true);
        stay.MinHeight = lib.MinTarget;
        // The destructive button gets the larger DangerTarget floor; the safe choice keeps the
        // ordinary MinTarget.
        doDiscard.MinHeight = lib.DangerTarget;
        Content = PosSheet.Frame(PosAppStrings.DesignModeCbTitle, body,
            () => lib.Shell.Close(this), "pos-dm-cb-discard",
            PosSheet.Actions(doDiscard, stay));
    }

    /// <summary>
    /// Enter keeps editing: it only closes the panel and never calls discard, so the destructive
    /// choice needs an explicit click.
    /// </summary>
    public bool OnEnter() { _lib.Shell.Close(this); return true; }

    /// <summary>
    /// Forwards the close to the caller's callback, whichever action closed the panel.
    /// </summary>
    public void OnClosed() => _closed();
}

/// <summary>Confirmación previa a <c>remove_button</c>: "¿Quitar "label"?". El
/// panel lleva la mano (Enter = Quitar).</summary>
public sealed class PosDesignRemoveConfirm : UserControl, IPosSheet
{
    private readonly Action _remove;
    private readonly PosDesignLibrary _lib;

    public PosDesignRemoveConfirm(PosDesignLibrary lib, string label, Action remove)
    {
        _lib = lib;
        _remove = remove;
        var body = Ux.Text(PosAppStrings.DesignModeCbRemoveConfirm(label),
            "Garvora.Text.Body", null, false, wrap: true);
        var cancel = Ux.Button(PosAppStrings.DesignModeCancel, "pos-dm-cb-cancel",
            () => lib.Shell.Close(this), ButtonKind.Normal, true);
        var doRemove = Ux.Button(PosAppStrings.DesignModeActRemoveButton,
            "pos-dm-cb-remove-ok", Confirm, ButtonKind.Danger, true);
        cancel.MinHeight = lib.MinTarget;
        doRemove.MinHeight = lib.DangerTarget;
        Content = PosSheet.Frame(PosAppStrings.DesignModeActRemoveButton, body,
            () => lib.Shell.Close(this), "pos-dm-cb-remove-confirm",
            PosSheet.Actions(cancel, doRemove));
    }

    /// <summary>
    /// The Remove button and Enter share this path: close first, then remove.
    /// </summary>
    private void Confirm() { _lib.Shell.Close(this); _remove(); }

    public bool OnEnter() { Confirm(); return true; }
}
