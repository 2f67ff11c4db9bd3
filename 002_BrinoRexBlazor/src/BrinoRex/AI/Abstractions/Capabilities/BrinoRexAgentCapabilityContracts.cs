namespace BrinoRex.AI.Abstractions.Capabilities;

/// <summary>A source of capability descriptors (generated, reflected, or built from a live surface).</summary>
public interface IBrinoRexAgentCapabilityProvider
{
    IReadOnlyList<BrinoRexAgentCapabilityDescriptor> GetCapabilities();
}

/// <summary>The capabilities the running host offers the agent.</summary>
public interface IBrinoRexAgentCapabilityRegistry
{
    /// <summary>Raised when a provider is added or removed, or a provider's list changed.</summary>
    event Action? Changed;

    /// <summary>Adds a provider; disposing the handle removes it again.</summary>
    IDisposable Register(IBrinoRexAgentCapabilityProvider provider);

    /// <summary>Every capability of every registered provider, first one of a name wins.</summary>
    IReadOnlyList<BrinoRexAgentCapabilityDescriptor> All();

    /// <summary>The capability named <paramref name="name"/> (case-insensitive), or null.</summary>
    BrinoRexAgentCapabilityDescriptor? Find(string name);
}

/// <summary>Finds (and if needed opens) the owner instance a capability runs on, and scopes agent runs.</summary>
public interface IBrinoRexAgentCapabilityActivator
{
    IDisposable PushScope(IServiceProvider scopedServices);

    ValueTask<object?> ResolveOwnerAsync(
        BrinoRexAgentCapabilityDescriptor descriptor,
        CancellationToken cancellationToken = default);
}

/// <summary>Projects the capability registry into tools (MCP, the chat harness).</summary>
public interface IBrinoRexAgentCapabilityExporter
{
    IReadOnlyList<BrinoRexToolDefinition> ExportTools();
}

/// <summary>How much confirmation the user asks for before sensitive (risky) capabilities run.</summary>
public enum BrinoRexAgentSensitiveConfirmLevel
{
    Off,
    HighAndAbove,
    MediumAndAbove,
    All,
}

/// <summary>The user's agent permission choices.</summary>
public sealed record BrinoRexAgentPermissionSettings
{
    public static BrinoRexAgentPermissionSettings Default { get; } = new();

    /// <summary>Whether every capability that writes (is not read-only) needs the user's approval; off by default, so only sensitive ones do.</summary>
    public bool ConfirmWrites { get; init; }

    public BrinoRexAgentSensitiveConfirmLevel SensitiveLevel { get; init; } = BrinoRexAgentSensitiveConfirmLevel.HighAndAbove;
}

public interface IBrinoRexAgentPermissionSettingsProvider
{
    BrinoRexAgentPermissionSettings GetSettings();
}

/// <summary>Name shaping for capability names built at run time.</summary>
public static class BrinoRexAgentCapabilityNaming
{
    /// <summary><c>Save Draft</c> → <c>save-draft</c>, <c>SetThemeMode</c> → <c>set-theme-mode</c>.</summary>
    public static string ToKebab(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var sb = new System.Text.StringBuilder(text.Length + 8);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (!char.IsLetterOrDigit(c))
            {
                if (sb.Length > 0 && sb[^1] != '-')
                    sb.Append('-');
                continue;
            }

            if (char.IsUpper(c))
            {
                var prev = i > 0 ? text[i - 1] : '\0';
                var next = i + 1 < text.Length ? text[i + 1] : '\0';
                var boundary = i > 0 && (char.IsLower(prev) || char.IsDigit(prev) || (char.IsUpper(prev) && char.IsLower(next)));
                if (boundary && sb.Length > 0 && sb[^1] != '-')
                    sb.Append('-');
                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Trim('-');
    }
}
