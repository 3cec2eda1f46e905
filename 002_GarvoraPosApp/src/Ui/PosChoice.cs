using System.Collections.Generic;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;

namespace Garvora.Pos.App.Ui;

/// <summary>Beschreibung einer <c>PosChoice</c>-Auswahl: Gruppe, aktuelle Beschriftung, <c>Accent</c>-Tönung,
/// Einträge und die Test-Ids von aktuellem Eintrag, Mehr-Schaltfläche und Liste.</summary>
internal sealed record PosChoiceSpec(string GroupTestId, string GroupName, string CurrentLabel, bool Accent, IReadOnlyList<PosChoiceItem> Items)
{
    public required string CurrentTestId { get; init; }
    public required string MoreTestId { get; init; }
    public required string ListTestId { get; init; }
    public double ArrowMinDip { get; init; }
    public double MinHeight { get; init; }
    public bool Enabled { get; init; } = true;
}

/// <summary>Die Trigger-Zeile einer <c>PosChoice</c>: ein einfacher Button mit dem Stil von <see cref="Button"/>,
/// dessen Automation-Peer <see cref="Avalonia.Automation.Provider.IExpandCollapseProvider"/> direkt auf dem
/// Button bereitstellt.
/// <para>
/// Den Expand-Zustand liest die Automatisierung aus <c>ExpandCollapse</c>, nicht aus <c>Toggled</c>.
/// <c>Expand</c>/<c>Collapse</c> des Peers rufen die vom Owner gesetzten Aktionen auf.
/// </para></summary>
internal sealed class PosChoiceListButton : Button
{
    private bool _expanded;

    /// <summary>
    /// Returning Button makes the stock button theme apply; otherwise Avalonia would look for a
    /// theme keyed to this subclass.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(Button);

    /// <summary>Vom Owner verdrahtet; wird aufgerufen, wenn der Peer die Liste aufklappen soll.</summary>
    public System.Action? Expand { get; set; }

    public System.Action? Collapse { get; set; }

    /// <summary>Der tatsächliche Aufklapp-Zustand; nur ein echter Wechsel meldet die Änderung von
    /// <c>ExpandCollapseState</c> über den Automation-Peer.</summary>
    public bool Expanded
    {
        get => _expanded;
        set
        {
            if (_expanded == value) return;
            _expanded = value;
            // FromElement returns null when no peer has been created yet, so nothing is raised
            // then. Only a real change reaches this point, so the old state is always the inverse
            // of the new one.
            ControlAutomationPeer.FromElement(this)?.RaisePropertyChangedEvent(
                ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty,
                value ? ExpandCollapseState.Collapsed : ExpandCollapseState.Expanded,
                value ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed);
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private sealed class Peer : ButtonAutomationPeer, IExpandCollapseProvider
    {
        private readonly PosChoiceListButton _owner;

        public Peer(PosChoiceListButton owner) : base(owner) { _owner = owner; }

        public ExpandCollapseState ExpandCollapseState => _owner.Expanded ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

        public bool ShowsMenu => true;

        /// <summary>
        /// Expand and Collapse only call the owner's actions. The reported state changes only once
        /// the owner sets Expanded, and with no action wired the request does nothing.
        /// </summary>
        public void Expand() => _owner.Expand?.Invoke();

        public void Collapse() => _owner.Collapse?.Invoke();
    }
}
