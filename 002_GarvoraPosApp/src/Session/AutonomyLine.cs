namespace Garvora.Pos.App.Session;

/// <summary>Строка готовности станции на экране настройки.</summary>
public sealed record AutonomyLine(string Text, AutonomyTone Tone);
