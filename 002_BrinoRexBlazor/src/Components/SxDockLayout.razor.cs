using System;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Panel registered with an SxDockLayout host.
/// </summary>
public class SxDockPanel : SxComponentBase, IDisposable
{
    /// <summary>
    /// Eight hex characters from a new GUID, unique per instance but not stable across reloads, so
    /// persisted layouts need PanelId.
    /// </summary>
    private readonly string _generatedId = "sx-dock-panel-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Falls back from PanelId to Id to the generated value; only the first two are stable
    /// identifiers.
    /// </summary>
    internal string EffectivePanelId => PanelId ?? Id ?? _generatedId;

    internal string EffectiveTitle => HeaderText ?? Title ?? EffectivePanelId;

    /// <summary>
    /// Blank or whitespace icons fall back to "square", so the header always has an icon.
    /// </summary>
    internal string EffectiveIcon
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Icon))
                return Icon;
            return "square";
        }
    }

    [CascadingParameter] public SxDockLayout? Parent { get; set; }
    
    /// <summary>
    /// Unique ID for the panel. Required for layout persistence.
    /// </summary>
    [Parameter] public string? PanelId { get; set; }

    /// <summary>
    /// Target area within the docking host.
    /// </summary>
    [Parameter] public SxDockArea Area { get; set; } = SxDockArea.Right;

    /// <summary>
    /// Initial open state.
    /// </summary>
    [Parameter] public bool IsOpen { get; set; } = true;

    /// <summary>
    /// Whether the panel can be collapsed.
    /// </summary>
    [Parameter] public bool CanCollapse { get; set; } = true;

    /// <summary>
    /// Whether the drag handle / header is visible.
    /// </summary>
    [Parameter] public bool ShowHeader { get; set; } = true;

    /// <summary>
    /// Optional text to display in the header.
    /// </summary>
    [Parameter] public string? HeaderText { get; set; }

    /// <summary>
    /// Optional icon to display in the header.
    /// </summary>
    [Parameter] public string? Icon { get; set; }

    /// <summary>
    /// Optional custom content for the header.
    /// </summary>
    [Parameter] public RenderFragment? HeaderContent { get; set; }

    /// <summary>
    /// Optional typed custom content for the header.
    /// </summary>
    [Parameter] public RenderFragment<SxDockPanelHeaderContext>? HeaderTemplate { get; set; }

    /// <summary>
    /// Ordering hint for the panel.
    /// </summary>
    [Parameter] public int Order { get; set; }

    [Parameter] public bool IsLocked { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void OnInitialized()
    {
        // Registers with the host on init, before the first render, so the host can place the
        // panel.
        Parent?.RegisterPanel(this);
    }

    protected override void OnParametersSet()
    {
        // Tells the host on every parameter set, so changes to area, order or open state reach the
        // layout.
        Parent?.NotifyPanelUpdated(this);
    }

    public void Dispose()
    {
        Parent?.UnregisterPanel(this);
    }
}
