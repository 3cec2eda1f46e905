using Garvora.Pos.App.Session;
using Garvora.Pos.Data;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// Whether the till may change anything right now. Writes are frozen while the PIN lock covers the till or the register
/// is locked or retired from the cloud: controls that would change the ticket (choice lists and the like) do nothing.
/// </summary>
public sealed record PosWriteGate(bool Frozen)
{
    /// <summary>The gate as of the last lock or register change; open until <see cref="Attach"/> follows a shell.</summary>
    public static PosWriteGate Current { get; private set; } = new(false);

    /// <summary>Follows the shell's PIN lock and the register's remote state.</summary>
    public static void Attach(PosOperatorModel op, PosRegisterModel register)
    {
        void Update() => Current = new PosWriteGate(op.IsLocked || register.Screen.Value.State != PosRegisterState.Active);
        op.Pad.Changed += _ => Update();
        register.Screen.Changed += _ => Update();
        Update();
    }
}
