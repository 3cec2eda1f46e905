/*
 * Two session-layer enumerations, an outcome set and a tone scale.
 */
namespace Garvora.Pos.App.Session;

public enum BridgeTestOutcome { HasDevice, NoDevice, Unreachable, Error, CertChanged }

public enum AutonomyTone { Ok, Info, Warn, Bad }
