/*
 * Turns the presentation models currently on the surface into agent object descriptors and routes
 * member calls to them. Listing, lookup and invocation each re-read the surface, skip disposed
 * models, and refresh the per-instance names kept in _objectNames under _gate before building
 * descriptors. Members come from reflection capabilities cached per model type and limited to
 * actions and probes; models with none are left out. InvokeAsync resolves an object by exact match
 * and then by substring, picks the member by case-insensitive name, and awaits its Invoke
 * delegate. Surface change notifications are forwarded through Changed until Dispose unsubscribes.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BrinoRex;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Exposes the live presentation model tree as BrinoRex agent objects. Each live <see cref="SxPresentationModel"/> that has
/// action or probe capabilities appears once, with its discovered capabilities converted into directly callable object members.
/// </summary>
public sealed class SxAgentObjectRegistry : IBrinoRexAgentObjectRegistry, IDisposable
{
    /// <summary>
    /// Static, so reflection over a model type happens once and is shared by every registry
    /// instance for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, IReadOnlyList<BrinoRexAgentCapabilityDescriptor>> CapabilityCache = new();

    private readonly ISxPresentationModelSurface _surface;
    private readonly ISxAgentPageCatalog? _catalog;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by reference identity, so two distinct models that override Equals to compare equal
    /// still get separate names; all access goes through _gate.
    /// </summary>
    private readonly Dictionary<SxPresentationModel, string> _objectNames = new(ModelReferenceComparer.Instance);
    private bool _disposed;

    public SxAgentObjectRegistry(ISxPresentationModelSurface surface, ISxAgentPageCatalog? catalog = null)
    {
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _catalog = catalog;
        // The subscription keeps this registry reachable from the surface until Dispose removes
        // it.
        _surface.Changed += HandleSurfaceChanged;
    }

    public event Action? Changed;

    public IReadOnlyList<BrinoRexAgentObjectDescriptor> ListObjects()
    {
        // Materialized once so that naming and descriptor building see the same snapshot, even if
        // the surface changes meanwhile.
        var models = _surface.Current().Where(model => !model.IsDisposed).ToList();
        EnsureNames(models);

        var descriptors = new List<BrinoRexAgentObjectDescriptor>(models.Count);
        foreach (var model in models)
        {
            var members = CapabilitiesFor(model.GetType())
                .Where(static descriptor => descriptor.Kind is BrinoRexAgentCapabilityKind.Action or BrinoRexAgentCapabilityKind.Probe)
                .Select(BrinoRexAgentObjectMemberDescriptor.FromCapability)
                .ToList();
            if (members.Count == 0) continue; // not an agent-addressable model at all
            descriptors.Add(BuildObjectDescriptor(model, members));
        }
        return descriptors;
    }

    public BrinoRexAgentObjectDescriptor? FindObject(string query)
    {
        var resolved = ResolveObject(query);
        return resolved?.Descriptor;
    }

    public async ValueTask<BrinoRexToolResult> InvokeAsync(string objectQuery, string memberName, IReadOnlyDictionary<string, object?>? arguments, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(objectQuery);
        ArgumentException.ThrowIfNullOrWhiteSpace(memberName);

        var resolved = ResolveObject(objectQuery);
        // Lookup and invocation problems come back as a failed result with ErrorCode
        // "ExecutionFailed" rather than as exceptions; only blank arguments throw.
        if (resolved is null)
            return Failure(memberName, $"agent object not found: {objectQuery}");

        var (model, _) = resolved.Value;
        // ResolveObject has already skipped disposed models, so this catches a model disposed
        // after it was resolved.
        if (model.IsDisposed)
            return Failure(memberName, $"agent object is disposed: {objectQuery}");

        // Searches all cached capabilities for the type, and the first case-insensitive name match
        // wins.
        var capability = CapabilitiesFor(model.GetType()).FirstOrDefault(capability => string.Equals(capability.Name, memberName, StringComparison.OrdinalIgnoreCase));
        if (capability is null)
            return Failure(memberName, $"agent object member not found: {memberName}");

        if (capability.Invoke is null)
            return Failure(memberName, $"agent object member is not invokable: {memberName}");

        return await capability.Invoke(model, arguments, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Repeated calls are no-ops; names already assigned are kept.
        if (_disposed) return;
        _disposed = true;
        _surface.Changed -= HandleSurfaceChanged;
    }

    private void HandleSurfaceChanged() => Changed?.Invoke();

    /// <summary>
    /// Builds the same candidate set as ListObjects, then tries exact matching on every candidate
    /// before fuzzy matching. For example, the query "orders" picks an object named "orders" even
    /// when an earlier object's description contains "orders".
    /// </summary>
    private (SxPresentationModel Model, BrinoRexAgentObjectDescriptor Descriptor)? ResolveObject(string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) return null;
        var normalized = query.Trim();

        var models = _surface.Current().Where(model => !model.IsDisposed).ToList();
        EnsureNames(models);
        var candidates = new List<(SxPresentationModel Model, BrinoRexAgentObjectDescriptor Descriptor)>(models.Count);
        foreach (var model in models)
        {
            var members = CapabilitiesFor(model.GetType())
                .Where(static descriptor => descriptor.Kind is BrinoRexAgentCapabilityKind.Action or BrinoRexAgentCapabilityKind.Probe)
                .Select(BrinoRexAgentObjectMemberDescriptor.FromCapability)
                .ToList();
            if (members.Count == 0) continue;
            candidates.Add((model, BuildObjectDescriptor(model, members)));
        }

        var exact = candidates.FirstOrDefault(candidate => IsExactObjectMatch(candidate.Descriptor, normalized));
        // A default tuple has a null Model, which is how "no match" is detected.
        if (exact.Model is not null) return exact;

        var fuzzy = candidates.FirstOrDefault(candidate => IsFuzzyObjectMatch(candidate.Descriptor, normalized));
        return fuzzy.Model is null ? null : fuzzy;
    }

    /// <summary>
    /// The display name comes from the non-inherited object attribute, then the inherited route
    /// attribute, then the humanized type name. The route comes from the catalog registration when
    /// one exists, and otherwise from the route attribute. The default description says "page
    /// object" only when the route is non-empty.
    /// </summary>
    private BrinoRexAgentObjectDescriptor BuildObjectDescriptor(SxPresentationModel model, IReadOnlyList<BrinoRexAgentObjectMemberDescriptor> members)
    {
        var modelType = model.GetType();
        var agentObject = modelType.GetCustomAttribute<SxAgentObjectAttribute>(inherit: false);
        var route = modelType.GetCustomAttribute<SxAgentRouteAttribute>(inherit: true);
        var displayName = CleanDisplayName(agentObject?.DisplayName)
            ?? CleanDisplayName(route?.DisplayName)
            ?? HumanizeTypeName(modelType.Name);
        var registeredRoute = _catalog?.GetEffectiveRouteFor(modelType);
        var routeTemplate = registeredRoute is null ? SxAgentNavigablePageCatalog.NormalizeRoute(route?.Route) : registeredRoute;
        var description = CleanDisplayName(agentObject?.Description)
            ?? (routeTemplate is { Length: > 0 }
                ? $"Live page object for {displayName}."
                : $"Live AI-native object for {displayName}.");

        return new BrinoRexAgentObjectDescriptor(
            GetObjectName(model),
            displayName,
            description,
            modelType.Name,
            modelType.FullName ?? modelType.Name,
            routeTemplate,
            members,
            model.AgentContextKey);
    }

    /// <summary>
    /// Normally the name was already assigned by EnsureNames; the fallback assigns one for a model
    /// that was missed, all under the same lock.
    /// </summary>
    private string GetObjectName(SxPresentationModel model)
    {
        lock (_gate)
        {
            return _objectNames.TryGetValue(model, out var existing) ? existing : AssignObjectName(model);
        }
    }

    /// <summary>
    /// Names of models no longer present are dropped first, so their names can be reused. New
    /// models are then named in surface order, which makes suffix numbering depend on that order.
    /// </summary>
    private void EnsureNames(IReadOnlyList<SxPresentationModel> models)
    {
        lock (_gate)
        {
            var live = new HashSet<SxPresentationModel>(models, ModelReferenceComparer.Instance);
            foreach (var stale in _objectNames.Keys.Where(model => !live.Contains(model)).ToArray())
                _objectNames.Remove(stale);

            foreach (var model in models)
            {
                if (!_objectNames.ContainsKey(model))
                    AssignObjectName(model);
            }
        }
    }

    /// <summary>
    /// Called only while _gate is held. The name comes from the object attribute's Name when it is
    /// a valid identifier, and otherwise from the camel-cased type name. Collisions are compared
    /// case-insensitively and get numeric suffixes starting at 2. For example, two OrderPageModel
    /// instances become "orderPageModel" and "orderPageModel2".
    /// </summary>
    private string AssignObjectName(SxPresentationModel model)
    {
        var modelType = model.GetType();
        var explicitName = CleanObjectName(modelType.GetCustomAttribute<SxAgentObjectAttribute>(inherit: false)?.Name);
        var baseName = explicitName ?? ToCamelIdentifier(modelType.Name);
        var candidate = baseName;
        var suffix = 2;

        var used = new HashSet<string>(_objectNames.Values, StringComparer.OrdinalIgnoreCase);
        while (used.Contains(candidate))
        {
            candidate = $"{baseName}{suffix.ToString(CultureInfo.InvariantCulture)}";
            suffix++;
        }

        _objectNames[model] = candidate;
        return candidate;
    }

    /// <summary>
    /// The filter here means cached lists hold only actions and probes, so later filtering by kind
    /// is a pass-through.
    /// </summary>
    private static IReadOnlyList<BrinoRexAgentCapabilityDescriptor> CapabilitiesFor(Type modelType)
    {
        return CapabilityCache.GetOrAdd(modelType, static type =>
        {
            var provider = new ReflectionCapabilityProvider(
                type,
                new BrinoRexAgentCapabilityActivation(true, null, type));
            return provider.GetCapabilities()
                .Where(static descriptor => descriptor.Kind is BrinoRexAgentCapabilityKind.Action or BrinoRexAgentCapabilityKind.Probe)
                .ToList();
        });
    }

    private static bool IsExactObjectMatch(BrinoRexAgentObjectDescriptor descriptor, string query)
    {
        return string.Equals(descriptor.Name, query, StringComparison.OrdinalIgnoreCase)
            || string.Equals(descriptor.DisplayName, query, StringComparison.OrdinalIgnoreCase)
            || string.Equals(descriptor.TypeName, query, StringComparison.OrdinalIgnoreCase)
            || string.Equals(descriptor.ClrType, query, StringComparison.OrdinalIgnoreCase)
            || string.Equals(descriptor.Route, query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Substring matching covers display name, description, type name and object name, but not
    /// route or full CLR type name.
    /// </summary>
    private static bool IsFuzzyObjectMatch(BrinoRexAgentObjectDescriptor descriptor, string query)
    {
        return descriptor.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
            || descriptor.Description.Contains(query, StringComparison.OrdinalIgnoreCase)
            || descriptor.TypeName.Contains(query, StringComparison.OrdinalIgnoreCase)
            || descriptor.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private static string? CleanDisplayName(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Returns the trimmed value only when it starts with a letter or underscore and continues with
    /// letters, digits or underscores. Otherwise it returns null, so "my-page" falls back to the
    /// type-derived name.
    /// </summary>
    private static string? CleanObjectName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var trimmed = value.Trim();
        if (!IsIdentifierStart(trimmed[0])) return null;
        for (var index = 1; index < trimmed.Length; index++)
        {
            if (!IsIdentifierPart(trimmed[index])) return null;
        }

        return trimmed;
    }

    /// <summary>
    /// Removes any character that is not an identifier part and lowercases the first character. For
    /// example, "Order`1" becomes "order1". If the first remaining character is a digit, the result
    /// is prefixed with "agentObject".
    /// </summary>
    private static string ToCamelIdentifier(string? typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName)) return "agentObject";

        var chars = typeName.Trim().Where(IsIdentifierPart).ToArray();
        if (chars.Length == 0) return "agentObject";

        chars[0] = char.ToLowerInvariant(chars[0]);
        return IsIdentifierStart(chars[0]) ? new string(chars) : "agentObject" + new string(chars);
    }

    /// <summary>
    /// Splits before an uppercase letter that follows a non-uppercase one. "OrderPageModel" becomes
    /// "Order Page Model", and runs of capitals stay together, so "XmlHTTP" becomes "Xml HTTP".
    /// </summary>
    private static string HumanizeTypeName(string? typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName)) return "Agent Object";

        var name = typeName.Trim();
        var parts = new List<string>();
        var start = 0;
        for (var index = 1; index < name.Length; index++)
        {
            if (char.IsUpper(name[index]) && !char.IsUpper(name[index - 1]))
            {
                parts.Add(name[start..index]);
                start = index;
            }
        }
        parts.Add(name[start..]);

        return string.Join(" ", parts);
    }

    private static bool IsIdentifierStart(char value) => value == '_' || char.IsLetter(value);

    private static bool IsIdentifierPart(char value) => value == '_' || char.IsLetterOrDigit(value);

    private static BrinoRexToolResult Failure(string memberName, string error)
    {
        return new BrinoRexToolResult(Id: string.Empty, ToolName: memberName, Succeeded: false)
        {
            Error = error,
            ErrorCode = "ExecutionFailed"
        };
    }

    /// <summary>
    /// RuntimeHelpers.GetHashCode gives the identity hash, which stays consistent with
    /// ReferenceEquals even when the model overrides GetHashCode.
    /// </summary>
    private sealed class ModelReferenceComparer : IEqualityComparer<SxPresentationModel>
    {
        public static readonly ModelReferenceComparer Instance = new();

        public bool Equals(SxPresentationModel? x, SxPresentationModel? y) => ReferenceEquals(x, y);

        public int GetHashCode(SxPresentationModel obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
