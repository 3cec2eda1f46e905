/*
 * Immutable record bundling a command's label, test id, enabled flag, action to run and optional
 * Why text.
 */
namespace Garvora.Pos.App.Screens;

public sealed record PosCommandCompanion(string AfterId, string Label, string TestId, bool Enabled, Action Run, string? Why = null);
