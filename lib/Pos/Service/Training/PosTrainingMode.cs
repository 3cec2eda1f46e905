using System.Globalization;
using System.Text.Json;

namespace Garvora.Pos.Service.Training;

/// <summary>Кто включил или выключил учебный режим.</summary>
public sealed record PosTrainingBy(string? Sub, string? Name);

/// <summary>Учебный режим точки: кто включил, с какого времени, сколько учебных продаж и на какую сумму.</summary>
public sealed record PosTrainingState(PosTrainingBy? By, DateTimeOffset Since, int Sales, double Total);

public sealed record PosTrainingSummary(int Sales, double Total);

/// <summary>Почему учебный режим сейчас не включить.</summary>
public enum PosTrainingBlocker
{
    None,
    /// <summary>Идёт оплата.</summary>
    Payment,
    /// <summary>Открыт сохранённый заказ.</summary>
    Order,
    /// <summary>В чеке есть строки.</summary>
    Lines,
}

/// <summary>
/// Учебный режим кассы: чеки не уходят в облако и не пробиваются, а считаются учебными продажами. Состояние
/// хранится по точке в папке учётной записи (training-{точка}.json), чтобы пережить перезапуск.
/// </summary>
public sealed class PosTrainingMode
{
    public static PosTrainingMode Current { get; } = new();

    private readonly object _gate = new();
    private string? _file;

    public event Action? Changed;

    public PosTrainingState? State { get; private set; }

    public bool Active => State is not null;

    /// <summary>Привязывает режим к папке учётной записи и точке; при смене привязки состояние читается из файла.</summary>
    public void Bind(string? accountDir, string? locationId)
    {
        var file = accountDir is null || locationId is null ? null : Path.Combine(accountDir, $"training-{locationId}.json");
        lock (_gate)
        {
            if (file == _file) return;
            _file = file;
            State = file is not null && File.Exists(file) ? Read(file) : null;
        }
        Changed?.Invoke();
    }

    /// <summary>Включает режим; false — уже включён или не привязан. <paramref name="record"/> пишет событие в журнал.</summary>
    public bool Enable(PosTrainingBy? by, Action record)
    {
        lock (_gate)
        {
            if (State is not null || _file is null) return false;
            State = new PosTrainingState(by, DateTimeOffset.UtcNow, 0, 0);
            Save();
        }
        record();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Выключает режим; <paramref name="record"/> получает итог учебных продаж.</summary>
    public void Disable(Action<PosTrainingState> record)
    {
        PosTrainingState? was;
        lock (_gate)
        {
            was = State;
            if (was is null) return;
            State = null;
            if (_file is not null && File.Exists(_file)) File.Delete(_file);
        }
        record(was);
        Changed?.Invoke();
    }

    /// <summary>Учебная продажа на сумму <paramref name="total"/>.</summary>
    public void RecordSale(double total)
    {
        lock (_gate)
        {
            if (State is not { } s) return;
            State = s with { Sales = s.Sales + 1, Total = Math.Round(s.Total + total, 2, MidpointRounding.AwayFromZero) };
            Save();
        }
        Changed?.Invoke();
    }

    private void Save()
    {
        if (_file is null || State is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(State));
    }

    private static PosTrainingState? Read(string file)
    {
        try { return JsonSerializer.Deserialize<PosTrainingState>(File.ReadAllText(file)); }
        catch (Exception e) when (e is JsonException or IOException) { return null; }
    }
}

/// <summary>Правила учебного режима.</summary>
public static class PosTrainingRules
{
    public static PosTrainingSummary Summary(PosTrainingState? s) => new(s?.Sales ?? 0, s?.Total ?? 0);

    /// <summary>Подставляет {n} (число продаж) и {sum} (сумма).</summary>
    public static string FillSales(string template, PosTrainingSummary summary, Func<double, string> money) =>
        template.Replace("{n}", summary.Sales.ToString(CultureInfo.CurrentCulture), StringComparison.Ordinal)
            .Replace("{sum}", money(summary.Total), StringComparison.Ordinal);

    /// <summary>Включить нельзя во время оплаты, при открытом сохранённом заказе и при строках в чеке.</summary>
    public static PosTrainingBlocker Blocker(bool paying, bool hasTargetOrder, bool hasLines) =>
        paying ? PosTrainingBlocker.Payment
        : hasTargetOrder ? PosTrainingBlocker.Order
        : hasLines ? PosTrainingBlocker.Lines
        : PosTrainingBlocker.None;

    public static string BlockerText(PosTrainingTexts t, PosTrainingBlocker b) => b switch
    {
        PosTrainingBlocker.Payment => t.BusyPayment,
        PosTrainingBlocker.Order => t.BlockedOrder,
        PosTrainingBlocker.Lines => t.BlockedLines,
        _ => "",
    };

    /// <summary>Запись журнала при выключении: «off · 3 · 1250.00».</summary>
    public static string OffDetail(PosTrainingState s) =>
        "off · " + s.Sales.ToString(CultureInfo.InvariantCulture) + " · " + s.Total.ToString("0.00", CultureInfo.InvariantCulture);
}

/// <summary>Тексты учебного режима (русский; английский для "en"). Подстановки: {who}, {n}, {sum}.</summary>
public sealed record PosTrainingTexts
{
    public string Command { get; init; } = "";
    public string CommandOn { get; init; } = "";
    public string CommandHint { get; init; } = "";
    public string Banner { get; init; } = "";
    public string BannerHint { get; init; } = "";
    public string BannerSales { get; init; } = "";
    public string BannerBy { get; init; } = "";
    public string Exit { get; init; } = "";
    public string EnableTitle { get; init; } = "";
    public string EnableBody { get; init; } = "";
    public string EnableOk { get; init; } = "";
    public string DisableTitle { get; init; } = "";
    public string DisableBody { get; init; } = "";
    public string DisableOk { get; init; } = "";
    public string Enabled { get; init; } = "";
    public string Disabled { get; init; } = "";
    public string BusyPayment { get; init; } = "";
    public string BlockedOrder { get; init; } = "";
    public string BlockedLines { get; init; } = "";
    public string SaleNote { get; init; } = "";

    public static PosTrainingTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
            ? new()
            {
                Command = "Training mode", CommandOn = "Training mode: on", CommandHint = "Practice without real sales",
                Banner = "Training mode", BannerHint = "Tickets are not sent or fiscalised.", BannerSales = "Training sales: {n} for {sum}",
                BannerBy = "on by {who}", Exit = "Leave training", EnableTitle = "Turn on training mode?",
                EnableBody = "Tickets will not reach the kitchen, the cloud or the fiscal register until it is turned off.",
                EnableOk = "Turn on", DisableTitle = "Leave training mode?", DisableBody = "Training sales: {n} for {sum}. They are not kept.",
                DisableOk = "Leave", Enabled = "Training mode is on", Disabled = "Training mode is off",
                BusyPayment = "Finish the payment first", BlockedOrder = "Close the saved order first",
                BlockedLines = "Clear the ticket first", SaleNote = "Training sale: nothing was fiscalised",
            }
            : new()
            {
                Command = "Учебный режим", CommandOn = "Учебный режим: вкл.", CommandHint = "Тренировка без настоящих продаж",
                Banner = "Учебный режим", BannerHint = "Чеки не уходят на кухню и не пробиваются.", BannerSales = "Учебные продажи: {n} на {sum}",
                BannerBy = "включил(а) {who}", Exit = "Выйти из учебного режима", EnableTitle = "Включить учебный режим?",
                EnableBody = "Пока он включён, чеки не попадут ни на кухню, ни в облако, ни в кассовый аппарат.",
                EnableOk = "Включить", DisableTitle = "Выйти из учебного режима?", DisableBody = "Учебные продажи: {n} на {sum}. Они не сохраняются.",
                DisableOk = "Выйти", Enabled = "Учебный режим включён", Disabled = "Учебный режим выключен",
                BusyPayment = "Сначала завершите оплату", BlockedOrder = "Сначала закройте сохранённый заказ",
                BlockedLines = "Сначала очистите чек", SaleNote = "Учебная продажа: ничего не пробито",
            };
}
