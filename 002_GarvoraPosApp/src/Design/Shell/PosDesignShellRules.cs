/*
 * Holds pure decision and formatting helpers for the design-mode shell: who may design, which
 * entry step comes next, what Esc does, log lines, the safe-view tap hint, filtering of incoming
 * orders, and keyboard chords. Chord composes modifiers in the fixed order Ctrl, Alt, Shift, the
 * same order used in DesignKeys. KeyAction resolves a chord through ByChord, which is built once
 * from DesignKeys. The log builders share Code, which turns enum names into lower camel case.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.App.Design.Shell;

/// Правила оболочки режима настройки: вход, выход, клавиши, журнал.
public static class PosDesignShellRules
{
    /// <summary>
    /// Case-insensitive, and CanDesignRole trims first, so " Admin " counts as a design role.
    /// </summary>
    private static readonly HashSet<string> DesignRoles = new(StringComparer.OrdinalIgnoreCase) { "owner", "admin", "manager" };

    /// Состояние открытого чека по числу строк и наличию сохранённого заказа.
    public static PosDesignTicket Ticket(int lines, bool hasTargetOrder) =>
        lines == 0 ? PosDesignTicket.Empty : hasTargetOrder ? PosDesignTicket.Saved : PosDesignTicket.Unsaved;

    public static bool CanDesignRole(string? role) => role is not null && DesignRoles.Contains(role.Trim());

    /// <summary>
    /// A null or blank role logs as "none"; anything else is trimmed and lowercased.
    /// </summary>
    public static string RoleCode(string? role) =>
        string.IsNullOrWhiteSpace(role) ? "none" : role.Trim().ToLowerInvariant();

    /// <summary>
    /// Шаг входа. Лист входа (continuing=false) показывает оплату и терминал предупреждением;
    /// продолжение входа их запрещает. Затем: подтверждение руководителя, несохранённый чек,
    /// продолжение черновика, открытие.
    /// </summary>
    public static PosDesignEntryStep Entry(PosDesignEntryFacts f, bool approved, bool ticketHandled, bool resumeChosen, bool continuing)
    {
        // The checks run in a fixed priority. A payment in progress outranks everything: on the
        // entry sheet it is only a warning, while during continuation it blocks.
        if (f.Paying) return continuing ? PosDesignEntryStep.BlockedPayment : PosDesignEntryStep.PaymentInProgress;
        // An open drawer blocks on both the sheet and continuation.
        if (f.Drawer) return PosDesignEntryStep.BlockedDevice;
        // Example: no payment, no drawer, an active terminal and continuing false give
        // CheckoutSessionActive as a warning; with continuing true the same facts give
        // BlockedDevice.
        if (f.Terminal) return continuing ? PosDesignEntryStep.BlockedDevice : PosDesignEntryStep.CheckoutSessionActive;
        // A locked screen or a role without design rights needs approval before any later step.
        if ((f.Locked || !f.CanDesign) && !approved) return PosDesignEntryStep.SheetLocked;
        // The entry sheet stops here once the device checks pass; the ticket and draft questions
        // belong only to continuation.
        if (!continuing) return PosDesignEntryStep.Open;
        // An unsaved ticket is asked about before resuming a draft, and each question is skipped
        // once its flag is set.
        if (f.Ticket == PosDesignTicket.Unsaved && !ticketHandled) return PosDesignEntryStep.Unsaved;
        if (f.HasDraft && !resumeChosen) return PosDesignEntryStep.Resume;
        return PosDesignEntryStep.Open;
    }

    /// <summary>
    /// A ticket counts as present whether it is saved or unsaved; only Empty gives false.
    /// </summary>
    public static PosDesignCoreState CoreState(PosDesignEntryFacts f, bool approved) => new(approved, f.Ticket != PosDesignTicket.Empty);

    /// Esc: лист открыт — его дело; выбор снимается; с правками — вопрос; иначе выход.
    public static PosDesignEscStep Esc(bool sheets, bool placing, bool selected, bool dirty) =>
        sheets || placing ? PosDesignEscStep.None
        : selected ? PosDesignEscStep.ClearSelection
        : dirty ? PosDesignEscStep.AskExit
        : PosDesignEscStep.ExitNow;

    /// <summary>
    /// A null part is logged as "new"; any saved part is logged as "saved".
    /// </summary>
    public static string EnterLog(PosDesignVia via, string? role, PosDesignApproval approval, JsonObject? part, bool resumed) =>
        $"design.enter via={Code(via)} role={RoleCode(role)} approval={Code(approval)} part={(part is null ? "new" : "saved")} resume={(resumed ? "yes" : "no")}";

    /// <summary>
    /// Invariant culture keeps the ops count free of locale formatting. The target is appended only
    /// when it is not null.
    /// </summary>
    public static string ExitLog(PosDesignExitOutcome outcome, int ops, string? target) =>
        string.Create(CultureInfo.InvariantCulture, $"design.exit outcome={Code(outcome)} ops={ops}") + (target is null ? "" : " target=" + target);

    public static string GateLog(string point) => "design.gate refused point=" + point;

    public static string OpLog(string op, string? refused) => "design.op " + op + (refused is null ? " ok" : " refused=" + refused);

    public static string SafeViewLog(bool on, string via) => $"design.safe-view {(on ? "on" : "off")} via={via}";

    /// Сколько касаний осталось до безопасного вида; подсказка — со второго касания.
    public static int? SafeTapsLeft(PosSafeViewTapCounter.TapResult t) =>
        t.Enable || t.Count < 2 ? null : PosSafeViewTapCounter.Needed - t.Count;

    /// Заказ пришёл извне (сайт, приложение, доставка, киоск), а не с кассы.
    public static bool IsIncomingSource(string? source) =>
        !string.IsNullOrWhiteSpace(source) && source.Trim().ToLowerInvariant() is not ("pos" or "till" or "register" or "waiter");

    /// Новые входящие заказы: внешний источник и ещё не известный id; каждый один раз.
    public static IReadOnlyList<string> NewIncoming(IEnumerable<(string OrderId, string Source)> orders, IReadOnlySet<string> known) =>
        orders.Where(o => IsIncomingSource(o.Source) && !known.Contains(o.OrderId)).Select(o => o.OrderId).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Example: ctrl and shift with key "D" give "Ctrl+Shift+D", matching the designOpen entry.
    /// </summary>
    public static string Chord(bool ctrl, bool alt, bool shift, string key) =>
        (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (shift ? "Shift+" : "") + key;

    /// Клавиши режима: действие → сочетания.
    public static readonly IReadOnlyDictionary<string, string[]> DesignKeys = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["designOpen"] = ["Ctrl+Shift+D"],
        ["back"] = ["Escape"],
        ["selectNext"] = ["Tab"],
        ["selectPrev"] = ["Shift+Tab"],
        ["selectNear"] = ["ArrowLeft", "ArrowRight", "ArrowUp", "ArrowDown"],
        ["moveEarlier"] = ["Alt+ArrowLeft", "Alt+ArrowUp"],
        ["moveLater"] = ["Alt+ArrowRight", "Alt+ArrowDown"],
        ["properties"] = ["Enter"],
        ["actions"] = ["Shift+F10", "ContextMenu"],
        ["rename"] = ["F2"],
        ["hide"] = ["Delete"],
        ["library"] = ["Insert", "Ctrl+L"],
        ["undo"] = ["Ctrl+Z"],
        ["redo"] = ["Ctrl+Y", "Ctrl+Shift+Z"],
        ["save"] = ["Ctrl+S"],
        ["keys"] = ["F1"],
        ["viewScreen"] = ["Ctrl+1"],
        ["viewList"] = ["Ctrl+2"],
    };

    /// <summary>
    /// designOpen is left out, so Ctrl+Shift+D resolves to no action through KeyAction.
    /// ToDictionary requires each chord to appear under only one action; a duplicate would make
    /// static initialization of this class fail.
    /// </summary>
    private static readonly Dictionary<string, string> ByChord = DesignKeys
        .Where(kv => kv.Key != "designOpen")
        .SelectMany(kv => kv.Value.Select(c => (c, kv.Key)))
        .ToDictionary(p => p.c, p => p.Key, StringComparer.Ordinal);

    /// <summary>
    /// Unknown chords return null.
    /// </summary>
    public static string? KeyAction(string chord) => ByChord.GetValueOrDefault(chord);

    private static string Code<T>(T value) where T : struct, Enum
    {
        var s = value.ToString();
        // Lowercases only the first letter of the enum name, so a value named ExitNow becomes
        // "exitNow".
        return char.ToLowerInvariant(s[0]) + s[1..];
    }
}
