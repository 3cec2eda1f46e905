/*
 * Immutable records carry the data for saving a design: register and screen descriptions, the
 * choice shown before saving, and the resulting view with an outcome, text key and optional code.
 */
using System.Collections.Generic;

namespace Garvora.Pos.App.Design.Save;

public sealed record PosDesignRegister(string Id, string Name, string Form, System.DateTimeOffset? LastSeen, bool Retired);

public sealed record PosDesignOtherScreen(string Id, string Name, string Form);

/// <summary>
/// AffectedKnown is the only optional member and is true when omitted.
/// </summary>
public sealed record PosDesignSaveChoice(
    bool EditingProfile,
    string WorkspaceId,
    string WorkspaceName,
    string TargetId,
    string TargetName,
    bool WorkspaceOption,
    string DeviceName,
    int Affected,
    IReadOnlyList<PosDesignOtherScreen> Others,
    bool Rebind,
    bool DropsProfile,
    bool AffectedKnown = true);

public sealed record PosDesignSaveView(string Outcome, string TextKey, string Id, PosDesignSaveNext Next, string? Code = null);
