using System.Text.Json.Nodes;

namespace Garvora.Pos;

/// <summary>
/// Настройки кассы в pos-prefs.json (секретные части — в хранилище секретов, см. PosPrefs.Bridge.cs).
/// Файл читается при первом обращении и переписывается целиком через временный файл при каждой записи.
/// Выбор точки и экрана кассы хранится по учётной записи (<see cref="Account"/>): у другого владельца свои точки.
/// </summary>
public sealed partial class PosPrefs
{
    private readonly object _gate = new();
    private JsonObject? _json;

    /// <summary>Ключ учётной записи для настроек, которые у каждой своя (null — общие).</summary>
    public Func<string?> Account { get; set; } = () => null;

    private JsonObject Root
    {
        get
        {
            if (_json is null)
            {
                try
                {
                    _json = File.Exists(Path) ? JsonNode.Parse(File.ReadAllText(Path)) as JsonObject : null;
                }
                catch (System.Text.Json.JsonException)
                {
                    _json = null;
                }
                _json ??= new JsonObject();
            }
            return _json;
        }
    }

    private JsonObject Scope
    {
        get
        {
            if (Account() is not { } key)
            {
                return Root;
            }
            var accounts = Root["accounts"] as JsonObject ?? (JsonObject)(Root["accounts"] = new JsonObject());
            return accounts[key] as JsonObject ?? (JsonObject)(accounts[key] = new JsonObject());
        }
    }

    private T? Read<T>(bool perAccount, string name)
    {
        lock (_gate)
        {
            // Заданное до входа (например, --location) лежит в корне и служит учётной записи, у которой своего нет.
            var node = (perAccount ? Scope[name] : null) ?? Root[name];
            return node is null ? default : node.GetValue<T>();
        }
    }

    private void Write(bool perAccount, string name, JsonNode? value)
    {
        lock (_gate)
        {
            (perAccount ? Scope : Root)[name] = value;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
            var tmp = Path + ".tmp";
            File.WriteAllText(tmp, Root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, Path, true);
        }
    }

    /// <summary>Точка, на которой работает касса (выбрана на кассе или пришла со входом по коду устройства).</summary>
    public string? ShiftLocationId
    {
        get => Read<string>(true, "shiftLocationId");
        set => Write(true, "shiftLocationId", value);
    }

    /// <summary>Экран кассы, выбранный для этой кассы на точке (null — по маршрутизации точки).</summary>
    public string? WorkspaceChoice(string locationId) => Read<string>(true, "workspace:" + locationId);

    public void SetWorkspaceChoice(string locationId, string? workspaceId) => Write(true, "workspace:" + locationId, workspaceId);

    /// <summary>Имя кассы, которое видят в отчётах и на других кассах.</summary>
    public string? RegisterName
    {
        get => Read<string>(false, "registerName");
        set => Write(false, "registerName", string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    /// <summary>Чем заперта касса (чтобы запор пережил перезапуск); null — не заперта.</summary>
    public string? OperatorLock
    {
        get => Read<string>(false, "operatorLock");
        set => Write(false, "operatorLock", value);
    }

    /// <summary>Как обслуживает эта касса: за столами или у стойки (заданное на кассе, иначе правило точки).</summary>
    public Catalog.PosServiceMode ServiceMode
    {
        get => ServiceModeResolved.Value;
        set => ServiceModeChoice = value;
    }

    /// <summary>Набор станций кухни, который показывает эта касса (null — все станции).</summary>
    public string? StationSetId
    {
        get => Read<string>(true, "stationSet");
        set => Write(true, "stationSet", value);
    }

    /// <summary>Диагональ экрана, заданная на кассе вручную (дюймы; null — определять самой).</summary>
    public double? ScreenManualDiag
    {
        get
        {
            lock (_gate)
            {
                return Root["screenDiag"]?.GetValue<double>();
            }
        }
        set => Write(false, "screenDiag", value);
    }

    /// <summary>Забывает на этой кассе всё, что хранилось для текущей учётной записи (точку, экран, набор станций).</summary>
    public void ForgetAccount()
    {
        lock (_gate)
        {
            if (Account() is { } key && Root["accounts"] is JsonObject accounts && accounts.Remove(key))
            {
                Write(false, "accounts", accounts.DeepClone());
            }
        }
    }

    /// <summary>Следующий номер офлайн-документа этой кассы; номер не повторяется и после перезапуска.</summary>
    public int NextOfflineSeq()
    {
        lock (_gate)
        {
            var next = Read<int>(false, "offlineSeq") + 1;
            Write(false, "offlineSeq", next);
            return next;
        }
    }

    /// <summary>Автоблокировка, заданная на этой кассе (минуты; 0 — не запирать; null — как на точке).</summary>
    public int? AutoLockChoice
    {
        get
        {
            lock (_gate)
            {
                return Root["autoLockMinutes"]?.GetValue<int>();
            }
        }
        set => Write(false, "autoLockMinutes", value);
    }

    /// <summary>Сенсорный экран, заданный вручную (null — определять самой).</summary>
    public bool? TouchScreen
    {
        get
        {
            lock (_gate)
            {
                return Root["touchScreen"]?.GetValue<bool>();
            }
        }
        set => Write(false, "touchScreen", value);
    }

    /// <summary>Класс размера экрана, выбранный на кассе (null — по измерению).</summary>
    public string? ScreenSizeClass
    {
        get => Read<string>(false, "screenSizeClass");
        set => Write(false, "screenSizeClass", value);
    }

    /// <summary>Экран покупателя включён на этой кассе.</summary>
    public bool CustomerScreenEnabled
    {
        get => Read<bool?>(false, "customerScreen") ?? CustomerScreenSiteDefault?.Invoke() ?? false;
        set => Write(false, "customerScreen", value);
    }

    /// <summary>Монитор экрана покупателя (null — выбрать самой).</summary>
    public string? CustomerScreenMonitor
    {
        get => Read<string>(false, "customerScreenMonitor");
        set => Write(false, "customerScreenMonitor", value);
    }

    /// <summary>Вид режима оформления, запомненный на кассе.</summary>
    public string? DesignView
    {
        get => Read<string>(false, "designView");
        set => Write(false, "designView", value);
    }

    /// <summary>Горячие клавиши, заданные на этой кассе (null — как на точке).</summary>
    public bool? KeyboardShortcutsChoice
    {
        get
        {
            lock (_gate)
            {
                return Root["keyboardShortcuts"]?.GetValue<bool>();
            }
        }
        set => Write(false, "keyboardShortcuts", value);
    }

    /// <summary>Звук отклика, заданный на этой кассе (null — как на точке).</summary>
    public PosFeedbackSound? FeedbackSoundChoice
    {
        get => Enum.TryParse<PosFeedbackSound>(Read<string>(false, "feedbackSound"), out var v) ? v : null;
        set => Write(false, "feedbackSound", value?.ToString());
    }

    /// <summary>Правила работы точки (из её настроек; пока их нет — правила по умолчанию).</summary>
    public PosWorkSite WorkSite { get; set; } = new();

    /// <summary>Правила работы с учётом точки: что задано на кассе, то и действует, иначе — правило точки.</summary>
    public PosWorkChoice WorkChoice => new(
        WorkSite,
        new PosChoice<int>(WorkSite.AutoLockMinutes, AutoLockChoice),
        new PosChoice<bool>(WorkSite.KeyboardShortcuts, KeyboardShortcutsChoice),
        new PosChoice<PosFeedbackSound>(WorkSite.Sound, FeedbackSoundChoice));
}

/// <summary>Когда касса подаёт звук отклика.</summary>
public enum PosFeedbackSound
{
    /// <summary>На каждый скан (и на ошибки).</summary>
    OnScans,
    /// <summary>Только на ошибки.</summary>
    OnErrors,
    Off,
}

/// <summary>Правила работы, заданные точкой.</summary>
public sealed record PosWorkSite
{
    public int AutoLockMinutes { get; init; } = PosIdleLock.SiteDefault;
    public bool KeyboardShortcuts { get; init; } = true;
    public PosFeedbackSound Sound { get; init; } = PosFeedbackSound.OnScans;
    /// <summary>Вибрации нет (касса на Linux без вибромотора).</summary>
    public bool HapticsUnsupported { get; init; } = true;
    public bool AutoNextAfterPay { get; init; }
    /// <summary>Что делают клавиши быстрой оплаты на точке (null — правило по умолчанию).</summary>
    public string? InstantPayKeys { get; init; }
}

/// <summary>Значение, которое касса берёт с точки или задаёт сама.</summary>
public sealed record PosChoice<T>(T Site, T? Device) where T : struct
{
    public bool FollowsSite => Device is null;
    public T Value => Device ?? Site;
}

/// <summary>Правила работы кассы (с учётом точки).</summary>
public sealed record PosWorkChoice(PosWorkSite Site, PosChoice<int> AutoLockMinutes, PosChoice<bool> KeyboardShortcuts, PosChoice<PosFeedbackSound> Sound)
{
    /// <summary>Можно ли подать звук: <paramref name="error"/> — звук ошибки или предупреждения.</summary>
    public bool SoundAllowed(bool error) => Sound.Value switch
    {
        PosFeedbackSound.OnScans => true,
        PosFeedbackSound.OnErrors => error,
        _ => false,
    };
}

/// <summary>Автоблокировка кассы без дела: выбор минут.</summary>
public static class PosIdleLock
{
    /// <summary>Без правила точки касса запирается через 5 минут без дела.</summary>
    public const int SiteDefault = 5;

    public static readonly IReadOnlyList<int> Choices = [0, 1, 2, 5, 10, 15, 30];
}
