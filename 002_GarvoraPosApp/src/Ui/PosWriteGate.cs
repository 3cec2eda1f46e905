using Garvora.Pos.App.Session;
using Garvora.Pos.Data;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// Whether the till may change anything right now. Writes are frozen while the PIN lock covers the till or the register
/// is locked or retired from the cloud: controls that would change the ticket (choice lists and the like) do nothing.
/// </summary>
public sealed record PosWriteGate(bool Frozen)
{
    /// <summary>The gate as of the last lock or register change; open until <see cref="Attach"/> follows a shell.</summary>
    public static PosWriteGate Current { get; private set; } = new(false);

    private static Action? _detach;

    /// <summary>Follows the shell's PIN lock and the register's remote state (a new shell replaces the previous one).</summary>
    public static void Attach(PosOperatorModel op, PosRegisterModel register)
    {
        _detach?.Invoke();
        void Update() => Current = new PosWriteGate(op.IsLocked || register.Screen.Value.State != PosRegisterState.Active);
        Action<PinPadUiState> onPad = _ => Update();
        Action<PosRegisterScreen> onRegister = _ => Update();
        op.Pad.Changed += onPad;
        register.Screen.Changed += onRegister;
        _detach = () =>
        {
            op.Pad.Changed -= onPad;
            register.Screen.Changed -= onRegister;
        };
        Update();
    }
}
