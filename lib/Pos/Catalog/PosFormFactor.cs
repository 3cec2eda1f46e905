namespace Garvora.Pos.Catalog;

/// <summary>
/// Вид устройства кассы: сенсорная касса (Cash), компактный сенсорный терминал (Compact) или компьютер
/// с мышью и клавиатурой (Desktop). От него зависят раскладка рабочего места и подгонка панелей.
/// </summary>
public enum PosFormFactor { Cash, Compact, Desktop }

/// <summary>Вид устройства по экрану и сенсору и его имя в раскладке профиля.</summary>
public static class PosFormFactors
{
    /// <summary>Короткая логическая сторона экрана, меньше которой сенсорная касса — компактная.</summary>
    public const int CompactBelow = 600;

    /// <summary>Без сенсора — компьютер; с сенсором — касса, а на экране ниже 600 dip — компактный терминал.</summary>
    public static PosFormFactor Of(int logicalHeight, bool touch)
        => !touch ? PosFormFactor.Desktop
            : logicalHeight > 0 && logicalHeight < CompactBelow ? PosFormFactor.Compact
            : PosFormFactor.Cash;

    /// <summary>Имя части раскладки профиля для вида устройства («cash», «compact», «desktop»).</summary>
    public static string Id(PosFormFactor formFactor) => formFactor switch
    {
        PosFormFactor.Compact => "compact",
        PosFormFactor.Desktop => "desktop",
        _ => "cash",
    };

    /// <summary>Сенсорный ли ввод: выбор на кассе, иначе найденный сенсор.</summary>
    public static bool TouchInput(bool? touchOverride, Func<bool> detect) => touchOverride ?? detect();
}

/// <summary>Рабочие места кассы в обмене с облаком.</summary>
public static class PosWorkspaces
{
    /// <summary>Вид устройства в отчёте облаку («posCash», «posCompact», «desktop»).</summary>
    public static string Wire(PosFormFactor formFactor) => formFactor switch
    {
        PosFormFactor.Compact => "posCompact",
        PosFormFactor.Desktop => "desktop",
        _ => "posCash",
    };
}
