namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>Раздел "egais" настроек точки по её id (задаёт хост, как <see cref="AgeCheckSettingsOf"/>).</summary>
    public Func<string?, string?>? EgaisSettingsOf { get; set; }
}
