using System.Text.Json.Nodes;
using Garvora.Pos.Money.GiftReceipt;

namespace Garvora.Pos;

/// <summary>Настройки этой кассы: подарочный чек точки (язык и дни обмена), вывод документов.</summary>
public sealed partial class PosPrefs
{
    /// <summary>Подарочный чек точки, как его запомнили на этой кассе; не запоминали — null.</summary>
    public JsonObject? GiftReceiptPrefs(string locationId) => PrinterNode(locationId, "giftReceipt") as JsonObject;

    /// <summary>Запомнить язык и дни обмена подарочного чека точки (только на этой кассе, без сети).</summary>
    public Task SetGiftReceiptPrefsLocalAsync(string locationId, PosGiftReceiptPrefs prefs, CancellationToken ct)
    {
        SetPrinterNode(locationId, "giftReceipt", new JsonObject { ["locale"] = prefs.Locale, ["exchangeDays"] = prefs.ExchangeDays });
        return Task.CompletedTask;
    }

    /// <summary>Куда эта касса выводит документы: выбранный на ней принтер (null — принтер чеков моста).</summary>
    public PosDeviceLocal CurrentDeviceLocal => new(Read<string>(false, "documentOutput"));
}

/// <summary>Вывод документов этой кассы: принтер (id устройства моста); null — принтер чеков моста.</summary>
public sealed record PosDeviceLocal(string? Output);
