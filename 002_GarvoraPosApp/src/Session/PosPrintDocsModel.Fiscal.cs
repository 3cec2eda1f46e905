using System.Text.Json.Nodes;
using Garvora.Device.Bridge;
using Garvora.Pos.Print;
using Garvora.Print.Bridge;

namespace Garvora.Pos.App.Session;

/// <summary>Печать документа на ККТ (нефискально), где документ печатается, и готовые наборы полей.</summary>
public sealed partial class PosPrintDocsModel
{
    /// <summary>Готовый набор: ключ, название и поля, которые он задаёт.</summary>
    public sealed record Preset(string Id, string Title, IReadOnlyList<string> Fields);

    public FiscalPrintTexts FiscalTexts => FiscalPrintTexts.ForLocale(_session.Locale);

    /// <summary>ККТ моста; null — ещё не спрашивали.</summary>
    public IReadOnlyList<FiscalKkt>? Kkts { get; private set; }

    /// <summary>ККТ этой кассы (какая ответит на мосту).</summary>
    public static PrintDocPrinter FiscalHere { get; } = new("fiscal", null, null, null, null);

    public static PrintDocPrinter FiscalOf(FiscalKkt kkt) => new("fiscal", kkt.DeviceId, null, null, kkt.Name);

    /// <summary>Документ можно печатать на ККТ (поле "fiscal" в каталоге).</summary>
    public bool FiscalAllowed() => Def(Ui.Kind)?.Has("fiscal") == true;

    /// <summary>Выбранная печать на ККТ; null — печать не на ККТ.</summary>
    public PrintDocPrinter? FiscalSelected() => Effective()?.Printer is { Mode: "fiscal" } p && FiscalAllowed() ? p : null;

    /// <summary>Мост не видит ККТ или выбранная ККТ не в сети; null — всё в порядке (или список ещё не прочитан).</summary>
    public string? FiscalWarning()
    {
        if (FiscalSelected() is not { } p || Kkts is not { } kkts) return null;
        if (kkts.Count == 0) return FiscalTexts.NoKkt;
        var chosen = p.DeviceId is null ? kkts.FirstOrDefault() : kkts.FirstOrDefault(k => k.DeviceId == p.DeviceId);
        return chosen is null or { Offline: true } ? FiscalTexts.KktOffline : null;
    }

    /// <summary>ККТ из списка устройств моста (роль fiscal); моста нет — пустой список.</summary>
    public async Task LoadKktsAsync(CancellationToken ct)
    {
        Kkts = [];
        var link = await _session.Bridge.DeviceLinkAsync(ct, false);
        if (!link.Reachable)
        {
            Changed?.Invoke();
            return;
        }
        var reply = await link.Send("GET", "/devices", null, TimeSpan.FromSeconds(5), ct);
        Kkts = reply is BridgeHttpReply.Answered a && BridgeRoster.Parse(a.Status, a.Body) is BridgeRoster.Ok ok
            ? ok.Devices.Where(d => d.Role == "fiscal").Select(d => new FiscalKkt(d.Id, d.Name, d.Health is not (BridgeDeviceHealth.Ok or BridgeDeviceHealth.Degraded))).ToList()
            : [];
        Changed?.Invoke();
    }

    /// <summary>Документ печатается на кассе (а не по станции — как кухонный бегунок).</summary>
    public static bool PrintedHere(string kind) => Def(kind)?.Routing != "station";

    public IReadOnlyList<Preset> Presets() => (Def(Ui.Kind)?.Presets ?? [])
        .Select(p => new Preset(p.Id, Title(p.Title), Leaves(p.Body, "").Select(l => l.Path).ToList())).ToList();

    /// <summary>Набор ложится на черновик редактируемого уровня поле за полем.</summary>
    public void ApplyPreset(string id)
    {
        if (Def(Ui.Kind)?.Presets.FirstOrDefault(p => p.Id == id) is not { Body: { } body }) return;
        foreach (var (path, value) in Leaves(body, ""))
            SetValue(path, value?.DeepClone());
    }

    private static IEnumerable<(string Path, JsonNode? Value)> Leaves(JsonObject o, string prefix)
    {
        foreach (var (key, value) in o)
        {
            if (value is JsonObject inner)
                foreach (var leaf in Leaves(inner, prefix + key + "."))
                    yield return leaf;
            else
                yield return (prefix + key, value);
        }
    }

    private IReadOnlyList<(string, string)> _images = [];

    /// <summary>Загруженные картинки владельца (id, имя).</summary>
    public IReadOnlyList<(string, string)> Images() => _images;

    /// <summary>У владельца есть логотип (users/{owner}/logo.png).</summary>
    public bool HasLogo { get; private set; }

    private async Task<PrintDocImages?> ImagesStoreAsync()
    {
        var owner = await _session.Auth.Sessions.CurrentOwnerIdAsync(_session.Life);
        return string.IsNullOrWhiteSpace(owner) ? null : new PrintDocImages(_session.Storage, _session.Auth.Sessions.Brand.DataBucket, owner);
    }

    /// <summary>Список картинок и наличие логотипа; не вышло — остаются прежними.</summary>
    private async Task LoadImagesAsync()
    {
        try
        {
            if (await ImagesStoreAsync() is not { } store) return;
            _images = await store.ListAsync(_session.Life);
            HasLogo = await store.HasLogoAsync(_session.Life);
            Changed?.Invoke();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _session.Log.Warn("print-docs", "картинки шаблонов", e);
        }
    }

    /// <summary>Новая картинка сверху документа: в хранилище и в черновик уровня. Заменяемая загруженная картинка
    /// уходит из списка.</summary>
    public async Task PutImageAsync(int width, int height, byte[] gray, string name, bool replace)
    {
        if (await ImagesStoreAsync() is not { } store) return;
        var current = Effective()?.Images.Top;
        try
        {
            var id = await store.PutAsync(width, height, gray, name, replace && current is not (null or "none" or "logo") ? current : null, _session.Life);
            SetImage(false, id);
            await LoadImagesAsync();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _session.Log.Warn("print-docs", "загрузка картинки", e);
            Set(Ui with { Banner = PrintDocsBanner.Error, BannerText = Texts.ImageFailed });
        }
    }
}
