/*
 * Immutable record holding a Tail string, a JSON operation object and a Current flag.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.App.Design.Blocks;

public sealed record PosDesignChoice(string Tail, JsonObject Op, bool Current);
