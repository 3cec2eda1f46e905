using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Look;

public static partial class PosCustomButtonActions
{
    /// Вид своей кнопки: её подпись, значок и имя для чтения вслух; размер — как у встроенных кнопок зоны.
    public static PosCommandFace Face(PosScreenDesign design, PosCustomButtonAction action, string zone, PosLookInput look) =>
        new(action.Label, action.Icon, PosCommandLook.Metrics(null, zone, look), action.AccessibleName, null);
}
