/*
 * Keeps the sale screen's remembered choices as one JSON object under "choices". Reads return a
 * deep copy taken under _gate, and writes replace the whole object.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos;

public sealed partial class PosPrefs
{
    /// <summary>Запомненные выборы экрана продажи (копия; запись — целиком).</summary>
    public JsonObject? Choices
    {
        get
        {
            lock (_gate)
            {
                return Root["choices"]?.DeepClone() as JsonObject;
            }
        }
        set => Write(false, "choices", value);
    }
}
