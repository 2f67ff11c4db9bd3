using System.Reflection;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Completeness helper for the capability surface: enumerates bindable
/// properties on agent-addressable model types that carry neither
/// <see cref="SxAgentStateAttribute"/> nor <see cref="SxAgentIgnoreAttribute"/>.
/// </summary>
public static class AgentCapabilityCompleteness
{
    /// <summary>
    /// Returns the sorted "Namespace.Type.Member" list of classification gaps:
    /// non-index-parameter, public get+set properties declared on a concrete type
    /// derived from <see cref="SxPageModel"/> or <see cref="SxComponentModel"/> that carry neither
    /// <see cref="SxAgentStateAttribute"/> nor <see cref="SxAgentIgnoreAttribute"/>,
    /// either on the property or — for the ignore form — on the type. Empty output
    /// means the surface is fully classified.
    /// </summary>
    public static IReadOnlyList<string> FindUnclassifiedProperties(params Assembly[] assemblies)
    {
        var results = new List<string>();
        // Distinct so an assembly passed twice does not report its gaps twice.
        foreach (Assembly assembly in assemblies.Distinct())
        {
            foreach (Type type in SafeGetTypes(assembly))
            {
                // Concrete types deriving from the public presentation bases.
                if (type is null
                    || type.IsAbstract
                    || (!typeof(SxPageModel).IsAssignableFrom(type)
                        && !typeof(SxComponentModel).IsAssignableFrom(type)))
                {
                    continue;
                }

                // A type-level ignore exempts every property on the type; the gate is skipped.
                if (type.GetCustomAttribute<SxAgentIgnoreAttribute>() is not null)
                {
                    continue;
                }

                foreach (PropertyInfo property in type.GetProperties(
                             BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Indexers and properties without both a public getter and a public setter are
                    // not bindable state and are skipped.
                    if (property.GetIndexParameters().Length != 0
                        || property.SetMethod is not { IsPublic: true }
                        || property.GetMethod is not { IsPublic: true })
                    {
                        continue;
                    }

                    if (property.GetCustomAttribute<SxAgentStateAttribute>() is null
                        && property.GetCustomAttribute<SxAgentIgnoreAttribute>() is null)
                    {
                        results.Add(type.FullName + "." + property.Name);
                    }
                }
            }
        }

        // Ordinal sort keeps the output stable across cultures and runs for comparison against an
        // expected list.
        results.Sort(StringComparer.Ordinal);
        return results;
    }

    // GetTypes() can throw for assemblies with unresolvable references; present
    // whatever types are available rather than failing the completeness check.
    private static IEnumerable<Type?> SafeGetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // ex.Types holds null for each type that could not be loaded, which the caller filters
            // out.
            return ex.Types;
        }
    }
}
