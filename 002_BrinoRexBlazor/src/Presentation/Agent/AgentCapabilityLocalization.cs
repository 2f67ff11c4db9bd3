using BrinoRex.Core;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Resolution of capability-catalog strings against the app's
/// <see cref="IBrinoRexLocalizer"/>. When the app supplies no translation — the key
/// resolves back to the key itself — the original English description is returned
/// unchanged.
/// </summary>
public static class AgentCapabilityLocalization
{
    /// <summary>
    /// Prefix of the capability resource keys: a capability <c>N</c> resolves its
    /// description under <c>AgentCapability.N.desc</c> and its label under
    /// <c>AgentCapability.N.label</c>.
    /// </summary>
    public const string KeyPrefix = "AgentCapability.";

    /// <summary>
    /// Resource key for the description of capability <paramref name="name"/>:
    /// <c>AgentCapability.{name}.desc</c>.
    /// </summary>
    public static string DescriptionKey(string name) =>
        KeyPrefix + name + ".desc";

    /// <summary>
    /// Resource key for the label of capability <paramref name="name"/>:
    /// <c>AgentCapability.{name}.label</c>.
    /// </summary>
    public static string LabelKey(string name) =>
        KeyPrefix + name + ".label";

    /// <summary>
    /// Resolves the localized description for a capability. A key that missed
    /// (resolves to itself) keeps the English description; translations win only
    /// when present.
    /// </summary>
    public static string LocalizeDescription(
        string? name,
        string englishDescription,
        IBrinoRexLocalizer? localizer)
    {
        // With no name there is no key to look up, so the English text is used.
        if (string.IsNullOrEmpty(name))
        {
            return englishDescription;
        }

        string key = DescriptionKey(name);
        // The localizer must be non-null whenever a name is given; a localizer miss returns the
        // key itself.
        string localized = localizer![key];
        // Ordinal comparison: only an exact echo of the key counts as a miss.
        if (!string.Equals(localized, key, StringComparison.Ordinal))
        {
            return localized;
        }

        return englishDescription;
    }

    /// <summary>
    /// Resolves the localized supporting label for a capability. A key miss, or a
    /// label equal to the capability name, yields null.
    /// </summary>
    public static string? LocalizeLabel(string? name, IBrinoRexLocalizer? localizer)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        string key = LabelKey(name);
        string localized = localizer![key];
        if (string.Equals(localized, key, StringComparison.Ordinal))
        {
            return null;
        }

        // A label that only repeats the capability name adds nothing, so it is dropped.
        return string.Equals(localized, name, StringComparison.Ordinal) ? null : localized;
    }
}
