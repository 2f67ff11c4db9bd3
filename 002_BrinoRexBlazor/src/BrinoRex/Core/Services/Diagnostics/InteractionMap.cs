namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// What part of the running screen to map. <see cref="Projection"/> "routeCatalog" lists only the
/// known pages, "currentPageControls" only what the open page shows; <see cref="Query"/> and
/// <see cref="TargetRoute"/> rank and trim the lists; the Max… values cap them.
/// </summary>
public sealed record InteractionMapRequest(
    string? RootSelector = null,
    string? Query = null,
    string? TargetRoute = null,
    string? Projection = null,
    bool IncludeStaticPages = true,
    bool IncludeHidden = false,
    int? MaxNavigation = null,
    int? MaxStaticPages = null,
    int? MaxDialogs = null,
    int? MaxControls = null,
    int? MaxScanElements = null,
    int? MaxPayloadBytes = null,
    bool IncludeNavigation = true,
    int? QueryMaxControls = null,
    int? QueryMaxDepth = null,
    int? MaxRoutePages = null,
    string? MapDetailPolicy = null,
    int? MaxDomTargets = null,
    int? MaxInterestingElements = null)
{
    // The detail policy names the projection, DOM targets cap the scan, and a map without
    // navigation lists none. Route pages do not cap the static pages: the operator's route
    // catalog read asks for 0 of them, which would leave its catalog empty.
    public string? Projection { get; init; } = Projection ?? MapDetailPolicy;
    public int? MaxScanElements { get; init; } = MaxScanElements ?? MaxDomTargets;
    public int? MaxNavigation { get; init; } = IncludeNavigation ? MaxNavigation : 0;
}

/// <summary>The page the map was taken on.</summary>
public sealed record InteractionPageInfo(string? Route = null, string? Title = null, string? Url = null);

/// <summary>A navigation entry (menu item, nav link) on the screen.</summary>
public sealed record InteractionNavigationItem(
    string? Name,
    string? Text = null,
    string? Group = null,
    string? Route = null,
    string? Href = null,
    string? ObjectId = null,
    string? Selector = null,
    bool Current = false,
    bool Visible = true);

/// <summary>ARIA and value state of a control; null where the control does not carry it.</summary>
public sealed record InteractionControlState(
    bool? Pressed = null,
    bool? Selected = null,
    bool? Expanded = null,
    bool? Checked = null,
    bool? Current = null,
    bool? Invalid = null,
    bool? Required = null,
    bool? ReadOnly = null,
    bool? Busy = null,
    string? Value = null);

/// <summary>Where an element sits in the page's viewport, in CSS pixels.</summary>
public sealed record InteractionRect(double X, double Y, double Width, double Height);

/// <summary>One operable control (button, input, link, tab …) and how virtual input can target it.</summary>
public sealed record InteractionControlInfo(
    string? Name,
    string? Text = null,
    string? Role = null,
    string? Kind = null,
    string? Intent = null,
    string? ObjectId = null,
    string? Selector = null,
    string? ContainerId = null,
    string? Scope = null,
    string? TargetKind = null,
    IReadOnlyList<string>? Actions = null,
    IReadOnlyDictionary<string, string>? Metadata = null,
    InteractionControlState? State = null,
    InteractionRect? Rect = null,
    bool Visible = true,
    bool Disabled = false)
{
    /// <summary>How well the control describes itself for an agent (0–100), and what it lacks.</summary>
    public int? QualityScore { get; init; }
    public IReadOnlyList<string>? QualityWarnings { get; init; }
    public string? Risk { get; init; }
    public IReadOnlyList<string>? RequiresCapabilities { get; init; }
    public string? PromptRisk { get; init; }
    public bool AttendedOnly { get; init; }
    public bool FakeAvailable { get; init; }
    public string? ProviderKind { get; init; }
}

public sealed record InteractionFormInfo(
    string? Name,
    string? ObjectId = null,
    IReadOnlyList<InteractionControlInfo>? Fields = null,
    IReadOnlyList<InteractionControlInfo>? Actions = null,
    bool Visible = true);

public sealed record InteractionDialogInfo(
    string? Title,
    string? ObjectId = null,
    IReadOnlyList<InteractionControlInfo>? Fields = null,
    IReadOnlyList<InteractionControlInfo>? Actions = null,
    bool Visible = true,
    bool Modal = false);

/// <summary>
/// A page the app can open, whether or not it is on screen; <see cref="Source"/> says where it was
/// found ("sx-agent-route", "sx-agent-navigable-page", "dom-navigation", "route-assembly").
/// </summary>
public sealed record InteractionStaticPageInfo(
    string Route,
    string? DisplayName = null,
    string? Source = null,
    string? ModelType = null,
    string? PageId = null,
    IReadOnlyList<string>? Aliases = null);

public sealed record InteractionMapResult(
    bool Succeeded,
    InteractionPageInfo? Page,
    IReadOnlyList<InteractionNavigationItem>? Navigation,
    IReadOnlyList<InteractionDialogInfo>? Dialogs,
    IReadOnlyList<InteractionFormInfo>? Forms,
    IReadOnlyList<InteractionControlInfo>? Controls,
    IReadOnlyList<InteractionStaticPageInfo>? StaticPages,
    string? Error = null)
{
    public static InteractionMapResult Failed(string error) => new(false, null, [], [], [], [], [], error);
}

/// <summary>Lists the controls, pages and actions of the running host's screen.</summary>
public interface IInteractionMapService
{
    Task<InteractionMapResult> GetMapAsync(InteractionMapRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Used when the host has no screen to map: every request fails with the reason.</summary>
public sealed class NullInteractionMapService : IInteractionMapService
{
    public static NullInteractionMapService Instance { get; } = new();

    public Task<InteractionMapResult> GetMapAsync(InteractionMapRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(InteractionMapResult.Failed("The interaction map is not available in this host."));
}
