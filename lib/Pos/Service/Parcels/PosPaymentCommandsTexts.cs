/*
 * Gives the till's payment commands (parcel handover, appointment checkout, charge to room and
 * meal package) their wording as two fixed, shared instances, Russian and English. ForLocale picks
 * Russian only for locales starting with "ru" and English for everything else, null included.
 * Templates name their placeholders in braces, such as {amount}, {room}, {name}, {left}, {limit},
 * {meal} and {meals}, and each template uses the same names in both languages.
 */
namespace Garvora.Pos.Service.Parcels;

/// <summary>Тексты платёжных команд кассы (посылки, запись гостя, счёт номера и пакет питания) по языку интерфейса; английский, когда язык не русский.</summary>
public sealed record PosPaymentCommandsTexts
{
    /// <summary>
    /// Every property is required, so an object initializer that leaves one out does not compile. A
    /// new property therefore has to be set in both Ru and En.
    /// </summary>
    public required string ParcelHandover { get; init; }
    public required string AppointmentCheckout { get; init; }
    public required string Loading { get; init; }
    public required string Retry { get; init; }
    public required string VisitTitle { get; init; }
    public required string VisitSearch { get; init; }
    public required string VisitEmpty { get; init; }
    public required string VisitError { get; init; }
    public required string VisitDone { get; init; }
    /// <summary>
    /// RoomCharge and RoomTitle hold the same text in both languages but are separate properties,
    /// so either one can change alone.
    /// </summary>
    public required string RoomCharge { get; init; }
    public required string RoomTitle { get; init; }
    public required string RoomSearch { get; init; }
    public required string RoomEmpty { get; init; }
    public required string RoomBlockedHint { get; init; }
    public required string RoomNoPost { get; init; }
    public required string RoomOverLimit { get; init; }
    /// <summary>
    /// Word order differs by language: English puts {amount} first and Russian puts it last. The
    /// amount must therefore go in by replacing the placeholder, not by joining strings.
    /// </summary>
    public required string RoomLimitLeft { get; init; }
    public required string RoomBalance { get; init; }
    /// <summary>
    /// This template has two placeholders. With amount "12.50" and room "204", the English text
    /// reads "Charge 12.50 to room 204?".
    /// </summary>
    public required string RoomConfirm { get; init; }
    public required string RoomAccount { get; init; }
    public required string RoomConfirmHint { get; init; }
    public required string RoomConfirmButton { get; init; }
    public required string Back { get; init; }
    public required string MealUse { get; init; }
    public required string MealNoLines { get; init; }
    public required string MealCovers { get; init; }
    /// <summary>
    /// This template takes two numbers. With left "1" and limit "3", English gives "1 of 3 left"
    /// and Russian gives "осталось 1 из 3".
    /// </summary>
    public required string MealLeft { get; init; }
    public required string MealLines { get; init; }
    public required string MealRest { get; init; }
    public required string MealNoRest { get; init; }
    public required string MealRestBlocked { get; init; }
    public required string MealConfirmButton { get; init; }
    /// <summary>
    /// {meal} takes the meal's name, so filling it with "Lunch" in English gives "Meal package:
    /// Lunch".
    /// </summary>
    public required string MealReason { get; init; }
    public required string MealBreakfast { get; init; }
    public required string MealLunch { get; init; }
    public required string MealDinner { get; init; }
    /// <summary>
    /// {meals} is a single placeholder, so several meals go in as one string.
    /// </summary>
    public required string MealPackageNote { get; init; }

    /// <summary>
    /// Russian is chosen only when the locale starts with "ru" in any case, such as "ru" or
    /// "RU-ru". Null becomes "" and gets English, as do "uk" and "en". This default is the reverse
    /// of the order-call texts, which fall back to Russian.
    /// </summary>
    public static PosPaymentCommandsTexts ForLocale(string? locale) => (locale ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? Ru : En;

    /// <summary>
    /// It sets all 37 properties, and each named placeholder here also appears in the matching En
    /// text.
    /// </summary>
    private static readonly PosPaymentCommandsTexts Ru = new()
    {
        ParcelHandover = "Выдача посылок",
        AppointmentCheckout = "Расчёт по записи",
        Loading = "Загружаем…",
        Retry = "Повторить",
        VisitTitle = "Запись гостя",
        VisitSearch = "Имя или телефон",
        VisitEmpty = "Записей на сегодня нет",
        VisitError = "Записи не загрузились",
        VisitDone = "Визит в чеке",
        RoomCharge = "На счёт номера",
        RoomTitle = "На счёт номера",
        RoomSearch = "Номер или гость",
        RoomEmpty = "Нет открытых счетов гостей",
        RoomBlockedHint = "На некоторые счета сейчас нельзя начислить — гость может заплатить иначе.",
        RoomNoPost = "Счёт закрыт для начислений",
        RoomOverLimit = "Сумма выше предела счёта",
        RoomLimitLeft = "До предела {amount}",
        RoomBalance = "Счёт",
        RoomConfirm = "Начислить {amount} на номер {room}?",
        RoomAccount = "Гость: {name}",
        RoomConfirmHint = "Гость подписывает слип; сумма попадёт в его счёт.",
        RoomConfirmButton = "Начислить",
        Back = "Назад",
        MealUse = "По пакету питания",
        MealNoLines = "В чеке нет блюд, которые покрывает пакет.",
        MealCovers = "Персон",
        MealLeft = "осталось {left} из {limit}",
        MealLines = "Что покрывает пакет",
        MealRest = "Остаток на счёт: {amount}",
        MealNoRest = "Пакет покрывает всё",
        MealRestBlocked = "Остаток нельзя начислить на этот счёт",
        MealConfirmButton = "Списать по пакету",
        MealReason = "Питание по пакету: {meal}",
        MealBreakfast = "Завтрак",
        MealLunch = "Обед",
        MealDinner = "Ужин",
        MealPackageNote = "Пакет: {meals}",
    };

    /// <summary>
    /// ForLocale returns this English set for any locale that does not start with "ru".
    /// </summary>
    private static readonly PosPaymentCommandsTexts En = new()
    {
        ParcelHandover = "Parcel handover",
        AppointmentCheckout = "Appointment checkout",
        Loading = "Loading…",
        Retry = "Retry",
        VisitTitle = "Guest appointment",
        VisitSearch = "Name or phone",
        VisitEmpty = "No appointments today",
        VisitError = "Appointments didn't load",
        VisitDone = "The visit is on the ticket",
        RoomCharge = "Charge to room",
        RoomTitle = "Charge to room",
        RoomSearch = "Room or guest",
        RoomEmpty = "No open guest folios",
        RoomBlockedHint = "Some folios can't take charges now; the guest can pay another way.",
        RoomNoPost = "The folio takes no charges",
        RoomOverLimit = "The amount is over the folio's limit",
        RoomLimitLeft = "{amount} left to the limit",
        RoomBalance = "Folio",
        RoomConfirm = "Charge {amount} to room {room}?",
        RoomAccount = "Guest: {name}",
        RoomConfirmHint = "The guest signs the slip; the amount goes on the folio.",
        RoomConfirmButton = "Charge",
        Back = "Back",
        MealUse = "On the meal package",
        MealNoLines = "No lines on the ticket the package covers.",
        MealCovers = "Covers",
        MealLeft = "{left} of {limit} left",
        MealLines = "What the package covers",
        MealRest = "Rest to the folio: {amount}",
        MealNoRest = "The package covers everything",
        MealRestBlocked = "The rest can't go on this folio",
        MealConfirmButton = "Use the package",
        MealReason = "Meal package: {meal}",
        MealBreakfast = "Breakfast",
        MealLunch = "Lunch",
        MealDinner = "Dinner",
        MealPackageNote = "Package: {meals}",
    };
}
