namespace Garvora.Orders.Hall;

/// <summary>
/// Код стола точки (QR на столе): к нему привязываются заказы, брони и места схемы зала. Сервисный сбор стола —
/// тип ("percentage" или "fixed") и величина.
/// </summary>
public sealed record TableCode(string Id, string Name, string LocationId, bool ServiceChargeEnabled,
    string ServiceChargeType, double ServiceChargeValue)
{
    /// <summary>Мест за столом; 0 — неизвестно.</summary>
    public int Seats { get; init; }
}

/// <summary>Схема залов точки (floor-plan.json): залы со своими элементами.</summary>
public sealed record LocationFloorPlan
{
    public IReadOnlyList<HallPlan> Halls { get; init; } = [];
}

/// <summary>Один зал схемы. Координаты и размеры — в клетках сетки.</summary>
public sealed record HallPlan
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public double Width { get; init; }
    public double Height { get; init; }
    public IReadOnlyList<FloorElement> Elements { get; init; } = [];
}

/// <summary>
/// Элемент схемы: место (стол, диван, барная стойка, номер, кровать), область (зал, терраса) или декор (стена,
/// колонна, лестница…). Место привязывается к коду стола через <see cref="CodeId"/>.
/// </summary>
public sealed record FloorElement
{
    /// <summary>Виды, к которым привязывается код стола.</summary>
    public static readonly IReadOnlySet<string> PlaceKinds = new HashSet<string> { "table", "sofa", "bar-seat", "room", "bed" };
    /// <summary>Области: зал внутри и терраса снаружи.</summary>
    public static readonly IReadOnlySet<string> AreaKinds = new HashSet<string> { "area", "terrace" };
    /// <summary>Декор, который схема умеет рисовать.</summary>
    public static readonly IReadOnlySet<string> DecorKinds = new HashSet<string>
        { "wall", "window", "door", "column", "plant", "stairs", "elevator", "bar", "kitchen", "wc", "stage", "label" };

    public string Id { get; init; } = "";
    /// <summary>Вид элемента; пустой — стол.</summary>
    public string? Kind { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public double W { get; init; } = 1;
    public double H { get; init; } = 1;
    /// <summary>Поворот вокруг центра, градусы по часовой.</summary>
    public double? Rotation { get; init; }
    /// <summary>"round", "square" или "rect".</summary>
    public string? Shape { get; init; }
    public string? CodeId { get; init; }
    public string? Label { get; init; }
    public int Seats { get; init; }

    public string ResolvedKind => string.IsNullOrWhiteSpace(Kind) ? "table" : Kind.Trim().ToLowerInvariant();
    public bool IsKnownKind => PlaceKinds.Contains(ResolvedKind) || AreaKinds.Contains(ResolvedKind) || DecorKinds.Contains(ResolvedKind);
    public bool IsBindable => PlaceKinds.Contains(ResolvedKind);
    /// <summary>Место с кодом стола: его можно выбрать на схеме.</summary>
    public bool IsBoundPlace => IsBindable && !string.IsNullOrEmpty(CodeId);
    public bool IsArea => AreaKinds.Contains(ResolvedKind);
    public bool IsRound => Shape == "round";
}

/// <summary>Статус места на схеме выбора стола.</summary>
public enum TableFloorStatus
{
    Free,
    /// <summary>Открытый заказ.</summary>
    Busy,
    /// <summary>Открытый заказ, по которому напечатан пречек.</summary>
    Printed,
    /// <summary>Гостям выставлен счёт.</summary>
    Bill,
    Dirty,
    /// <summary>Бронь идёт сейчас: гостей ждут.</summary>
    Reserved,
    /// <summary>Бронь скоро начнётся.</summary>
    Reservation,
    Occupied = Busy,
    ReservationSoon = Reservation,
}

/// <summary>Значки места на схеме.</summary>
public enum TableFloorBadge
{
    CallWaiter,
    InvoicePrinted,
    ManualInvoice,
    Dirty,
    Cleaning,
    Charger,
}

/// <summary>Как нарисовать место: статус и значки.</summary>
public sealed record TableFloorView(TableFloorStatus Status, IReadOnlyList<TableFloorBadge> Badges);

/// <summary>
/// Что схема показывает у одного места: описание (подсказка и имя для чтения с экрана), вид, выбор, плашки
/// удержания, заказа (нажимается) или суммы, плашка брони и инициалы официанта.
/// </summary>
public sealed record FloorPlace(string? Description, TableFloorView View, bool Selected = false,
    string? HoldLabel = null, string? OrderLabel = null, string? AmountLabel = null,
    string? ReservationBadge = null, string? WaiterInitials = null);

/// <summary>Прямоугольник в клетках схемы.</summary>
public readonly record struct FloorRect(double X0, double Y0, double X1, double Y1)
{
    public double Width => X1 - X0;
    public double Height => Y1 - Y0;
    public bool Contains(double x, double y, double tolerance = 0) =>
        x >= X0 - tolerance && x <= X1 + tolerance && y >= Y0 - tolerance && y <= Y1 + tolerance;
}

/// <summary>Область зала (зал внутри, терраса снаружи) — прямоугольник в клетках.</summary>
public sealed record FloorArea(string Id, string? Label, double X, double Y, double W, double H, bool IsOutdoor);
