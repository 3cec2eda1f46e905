using Garvora.Pos.Print.Client;

namespace Garvora.Pos.App.Session;

public sealed partial class PosSession
{
    private PosPrintSettings? _printSettings;
    private int _activations;
    private int _activationsSeen = -1;

    /// <summary>Настройки печати сеанса: мост устройств кассы и папка данных.</summary>
    public PosPrintSettings Settings => _printSettings ??= new PosPrintSettings(Bridge.DeviceLinkAsync, DataRoot);

    /// <summary>
    /// Окно кассы снова стало активным (касса вернулась из фона) с прошлого вопроса; первый вопрос только запоминает.
    /// </summary>
    public bool ReturnedFromBackground
    {
        get
        {
            var back = _activationsSeen >= 0 && _activations != _activationsSeen;
            _activationsSeen = _activations;
            return back;
        }
    }
}
