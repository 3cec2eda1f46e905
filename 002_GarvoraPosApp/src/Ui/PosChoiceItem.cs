namespace Garvora.Pos.App.Ui;

/// <summary>One compact-control option, with its test locator name.</summary>
internal sealed record PosChoiceItem(string Value, string Label, string TestId, bool Selected, bool Enabled = true);
