using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace Lorrolix.Shell;

/// <summary>The header of a saved shortcut folder: a button that tells assistive technology whether its folder is open.</summary>
internal sealed class FolderExpansionButton : Button
{
    internal bool Expanded { get; private set; }

    internal void SetExpanded(bool expanded)
    {
        if (Expanded == expanded) return;
        Expanded = expanded;
        (UIElementAutomationPeer.FromElement(this) as Peer)?.RaisePropertyChangedEvent(ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty,
            expanded ? ExpandCollapseState.Collapsed : ExpandCollapseState.Expanded, State);
    }

    private ExpandCollapseState State => Expanded ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    /// <summary>Expanding or collapsing through the pattern clicks the header, as a pointer would.</summary>
    private sealed class Peer(FolderExpansionButton owner) : ButtonAutomationPeer(owner), IExpandCollapseProvider
    {
        public ExpandCollapseState ExpandCollapseState => owner.State;
        public void Expand() { if (!owner.Expanded) ((IInvokeProvider)this).Invoke(); }
        public void Collapse() { if (owner.Expanded) ((IInvokeProvider)this).Invoke(); }
        public override object GetPattern(PatternInterface pattern) => pattern == PatternInterface.ExpandCollapse ? this : base.GetPattern(pattern);
    }
}
