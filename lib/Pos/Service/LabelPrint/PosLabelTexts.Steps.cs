namespace Garvora.Pos.Service.LabelPrint;

public sealed partial class PosLabelPrintTexts
{
    /// <summary>Ход печати: {done}, {total}.</summary>
    public string StepPrinted { get; private init; } = "";
    /// <summary>Принтер не ответил, повтор: {time}.</summary>
    public string StepRetry { get; private init; } = "";
    /// <summary>Этикетки ждут повтора: {n}.</summary>
    public string StepQueued { get; private init; } = "";
    /// <summary>Добавки меняют цену этикеток: {sum}.</summary>
    public string ExtrasShift { get; private init; } = "";
    public string DesignTitle { get; private init; } = "";
    public string DesignTemplates { get; private init; } = "";
    public string DesignSave { get; private init; } = "";
    public string DesignAsTemplate { get; private init; } = "";
    /// <summary>Категория товара: {name}.</summary>
    public string DesignFrom { get; private init; } = "";
}

public sealed partial class PosLabelPriceNoteTexts
{
    /// <summary>Строка добавки на этикетке: «+ имя».</summary>
    public string ModLine(PaidModifier m) => "+ " + m.Name;
}
