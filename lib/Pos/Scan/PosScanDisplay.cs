using Garvora.Pos.Money;
using Garvora.UI.Localization;

namespace Garvora.Pos.Scan;

/// <summary>Код из поля ввода (набран или отсканирован) в том виде, в каком его показывают и ищут.</summary>
public static class PosScanDisplay
{
    /// <summary>Код без префикса сканера, управляющих символов и пробелов; пустой — отказ.</summary>
    public static string Code(string? text)
    {
        var code = new string(PosScanInput.CodeOfManual(text).Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (code.Length == 0)
            throw new PosValidationException(GarvoraLanguage.Current.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? "Введите или отсканируйте номер." : "Type or scan a number.");
        return code;
    }
}
