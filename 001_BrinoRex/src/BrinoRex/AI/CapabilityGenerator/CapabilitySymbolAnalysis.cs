/*
 * Turns Roslyn symbols marked with the capability attributes into the model records used for code
 * generation. Each TryRead method looks up its attribute by fully qualified name and returns null
 * when it is absent. Otherwise it takes the description from the first constructor argument and
 * every other setting from named arguments, with a fixed default for each one left unset.
 * Enum-valued settings come back as C# source text, either a member access or a cast, so they can
 * be written straight into generated code. For action methods, each parameter is also described as
 * a JSON scalar kind with a default-value literal, and the return type is sorted into a
 * ReturnShape.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace BrinoRex.AI.CapabilityGenerator;

/// <summary>
/// Reads capability attribute names, descriptions, parameter metadata, and return shapes from
/// the analyzed source model.
/// </summary>
internal static class CapabilitySymbolAnalysis
{
    /// <summary>
    /// These are metadata names without the global:: prefix; FindAttribute adds the prefix before
    /// comparing them with the fully qualified display of each applied attribute class.
    /// </summary>
    public const string ActionAttribute = "BrinoRex.AI.Abstractions.Capabilities.SxAgentActionAttribute";
    public const string StateAttribute = "BrinoRex.AI.Abstractions.Capabilities.SxAgentStateAttribute";
    public const string InteractiveAttribute = "BrinoRex.AI.Abstractions.Capabilities.SxAgentInteractiveAttribute";
    public const string IgnoreAttribute = "BrinoRex.AI.Abstractions.Capabilities.SxAgentIgnoreAttribute";

    private const string RiskEnumGlobal = "global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel";
    private const string PlanningRoleEnumGlobal = "global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole";
    private const string SideEffectEnumGlobal = "global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect";
    private const string PlatformTargetsEnumGlobal = "global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets";

    public static bool HasOwnerIgnore(INamedTypeSymbol type)
    {
        // Walks the type and then each base class in turn, so an ignore attribute declared on any
        // ancestor excludes the type, even though GetAttributes reports only the attributes
        // declared on that one symbol.
        for (var current = type; current is not null; current = current.BaseType)
        {
            if (FindAttribute(current.GetAttributes(), IgnoreAttribute) is not null)
            {
                return true;
            }
        }

        return false;
    }

    public static string QualifiedName(INamedTypeSymbol type) => type.ToDisplayString(FullyQualified);

    public static ActionModel? TryReadAction(IMethodSymbol method)
    {
        var attribute = FindAttribute(method.GetAttributes(), ActionAttribute);
        if (attribute is null)
        {
            return null;
        }

        var description = ReadDescription(attribute);
        // When no Name is given, the capability name is derived from the member name by
        // CapabilityNaming.ToKebab; the state and interactive readers below fall back the same
        // way.
        var capabilityName = ReadName(attribute) ?? CapabilityNaming.ToKebab(method.Name);
        var domain = ReadStringNamed(attribute, "Domain");
        var risk = ReadRisk(attribute, "Risk");
        // An unset boolean setting reads as false and an unset string setting as null, so the
        // model cannot tell an explicit false from an absent one.
        var requiresPermission = ReadBoolNamed(attribute, "RequiresPermission");
        var readOnly = ReadBoolNamed(attribute, "ReadOnly");
        // The result is source text. Left unset it is the member access ending in .Unknown; set to
        // a value such as 2 it becomes the cast
        // (global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect)2.
        var sideEffect = ReadEnumNamed(attribute, "SideEffect", SideEffectEnumGlobal, "Unknown");
        var isIdempotent = ReadBoolNamed(attribute, "IsIdempotent");
        var isDestructive = ReadBoolNamed(attribute, "IsDestructive");
        var requiresUser = ReadBoolNamed(attribute, "RequiresUserVisibleConfirmation");
        var confirmationTitle = ReadStringNamed(attribute, "ConfirmationTitle");
        var confirmationMessage = ReadStringNamed(attribute, "ConfirmationMessage");
        var successMessage = ReadStringNamed(attribute, "SuccessMessage");
        // This default combines two flags, so it is passed as a complete expression, and
        // defaultIsExpression stops ReadEnumNamed from putting the enum type name in front of it a
        // second time.
        var platformTargets = ReadEnumNamed(
            attribute,
            "PlatformTargets",
            PlatformTargetsEnumGlobal,
            "global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.Internal | global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.Mcp",
            defaultIsExpression: true);
        var appleSchemaDomain = ReadStringNamed(attribute, "AppleSchemaDomain");
        var androidCategory = ReadStringNamed(attribute, "AndroidCategory");
        var windowsVerb = ReadStringNamed(attribute, "WindowsVerb");
        var allowExternalAssistants = ReadBoolNamed(attribute, "AllowExternalAssistants");
        var allowWhenAppNotRunning = ReadBoolNamed(attribute, "AllowWhenAppNotRunning");
        var entityKind = ReadStringNamed(attribute, "EntityKind");
        var entityIdParameter = ReadStringNamed(attribute, "EntityIdParameter");
        var entityQueryCapabilityName = ReadStringNamed(attribute, "EntityQueryCapabilityName");
        var entityCanIndex = ReadBoolNamed(attribute, "EntityCanIndex");
        var planningRole = ReadPlanningRole(attribute, "PlanningRole");
        var planningKeywords = ReadStringArrayNamed(attribute, "PlanningKeywords");

        // A CancellationToken in the last position is taken out of the parameter list and reported
        // only as the trailing-cancellation flag.
        var (parameters, trailingCancellation) = ReadParameters(method);
        var returnShape = ClassifyReturn(method.ReturnType);

        return new ActionModel(
            method.Name,
            capabilityName,
            description,
            domain,
            risk,
            requiresPermission,
            readOnly,
            sideEffect,
            isIdempotent,
            isDestructive,
            requiresUser,
            confirmationTitle,
            confirmationMessage,
            successMessage,
            platformTargets,
            appleSchemaDomain,
            androidCategory,
            windowsVerb,
            allowExternalAssistants,
            allowWhenAppNotRunning,
            entityKind,
            entityIdParameter,
            entityQueryCapabilityName,
            entityCanIndex,
            planningRole,
            planningKeywords,
            parameters,
            trailingCancellation,
            returnShape);
    }

    /// <summary>
    /// Only the description, Name and Domain are read; any other named argument on the state
    /// attribute has no effect on the model.
    /// </summary>
    public static StateModel? TryReadState(IPropertySymbol property)
    {
        var attribute = FindAttribute(property.GetAttributes(), StateAttribute);
        if (attribute is null)
        {
            return null;
        }

        var description = ReadDescription(attribute);
        var capabilityName = ReadName(attribute) ?? CapabilityNaming.ToKebab(property.Name);
        var domain = ReadStringNamed(attribute, "Domain");
        return new StateModel(property.Name, capabilityName, description, domain);
    }

    public static InteractiveModel? TryReadInteractive(INamedTypeSymbol type)
    {
        // Only attributes declared directly on the type are checked here, unlike HasOwnerIgnore,
        // which also looks at base classes.
        var attribute = FindAttribute(type.GetAttributes(), InteractiveAttribute);
        if (attribute is null)
        {
            return null;
        }

        var description = ReadDescription(attribute);
        var capabilityName = ReadName(attribute) ?? CapabilityNaming.ToKebab(type.Name);
        var risk = ReadRisk(attribute, "Risk");
        return new InteractiveModel(capabilityName, description, risk);
    }

    private static (ImmutableArray<ParamModel> Parameters, bool HasTrailingCancellation) ReadParameters(IMethodSymbol method)
    {
        var source = method.Parameters;
        // Only the last parameter is checked. A CancellationToken in any other position stays in
        // the list and, like any unrecognised type, is mapped to String.
        var hasCancellation = source.Length > 0 && IsCancellationToken(source[source.Length - 1].Type);
        var count = hasCancellation ? source.Length - 1 : source.Length;
        if (count == 0)
        {
            return (ImmutableArray<ParamModel>.Empty, hasCancellation);
        }

        var builder = ImmutableArray.CreateBuilder<ParamModel>(count);
        for (var i = 0; i < count; i++)
        {
            var parameter = source[i];
            var type = parameter.Type;
            // Nullable<T> is unwrapped, so int? maps to Integer and an enum? still lists its
            // members, while the stored type text keeps the original nullable type.
            var underlying = UnwrapNullable(type);
            var isEnum = underlying.TypeKind == TypeKind.Enum;
            // An enum's members are its constant fields. An enum parameter is typed String in the
            // schema and carries those member names.
            var enumMembers = isEnum
                ? ImmutableArray.ToImmutableArray(
                    underlying.GetMembers()
                        .OfType<IFieldSymbol>()
                        .Where(f => f.IsConst)
                        .Select(f => f.Name))
                : ImmutableArray<string>.Empty;

            builder.Add(new ParamModel(
                parameter.Name,
                isEnum ? JsonScalarType.String : MapClrToJson(underlying),
                isEnum,
                enumMembers,
                parameter.IsOptional,
                type.ToDisplayString(FullyQualified),
                DefaultValueExpression(parameter, underlying, isEnum)));
        }

        return (builder.ToImmutable(), hasCancellation);
    }

    /// <summary>
    /// Builds the C# source text for a parameter's default value. A required parameter, an optional
    /// one without an explicit default, and an explicit null default all yield default!.
    /// </summary>
    private static string DefaultValueExpression(IParameterSymbol parameter, ITypeSymbol underlying, bool isEnum)
    {
        if (!parameter.IsOptional || !parameter.HasExplicitDefaultValue)
        {
            return "default!";
        }

        var value = parameter.ExplicitDefaultValue;
        if (value is null)
        {
            return "default!";
        }

        if (isEnum)
        {
            var qualified = underlying.ToDisplayString(FullyQualified);
            // The default is written as the member whose constant equals the stored value. When no
            // member matches, as with a stored 5, the result is a cast such as (global::N.E)(5).
            foreach (var member in underlying.GetMembers().OfType<IFieldSymbol>())
            {
                if (member.IsConst && Equals(member.ConstantValue, value))
                {
                    return qualified + "." + member.Name;
                }
            }

            return "(" + qualified + ")(" + Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) + ")";
        }

        // The output keeps C# literal syntax. Strings and chars are quoted and escaped. Double,
        // float and decimal values get invariant text plus a d, f or m suffix, with round-trip
        // formatting for double and float, and long gets L. Anything else, such as an int 42,
        // becomes plain invariant text: 42.
        return value switch
        {
            string s => Microsoft.CodeAnalysis.CSharp.SymbolDisplay.FormatLiteral(s, quote: true),
            bool b => b ? "true" : "false",
            char c => Microsoft.CodeAnalysis.CSharp.SymbolDisplay.FormatLiteral(c, quote: true),
            double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "d",
            float f => f.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "f",
            decimal m => m.ToString(System.Globalization.CultureInfo.InvariantCulture) + "m",
            long l => l.ToString(System.Globalization.CultureInfo.InvariantCulture) + "L",
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "default!"
        };
    }

    private static ReturnShape ClassifyReturn(ITypeSymbol returnType)
    {
        if (returnType.SpecialType == SpecialType.System_Void)
        {
            return ReturnShape.Void;
        }

        // The unconstructed definition is compared, so Task<int> and Task<string> both match
        // Task<TResult>. Any type not listed, including other awaitable types, counts as a
        // synchronous value.
        var def = returnType.OriginalDefinition.ToDisplayString(FullyQualified);
        return def switch
        {
            "global::System.Threading.Tasks.Task" => ReturnShape.Task,
            "global::System.Threading.Tasks.ValueTask" => ReturnShape.ValueTask,
            "global::System.Threading.Tasks.Task<TResult>" => ReturnShape.TaskOfT,
            "global::System.Threading.Tasks.ValueTask<TResult>" => ReturnShape.ValueTaskOfT,
            _ => ReturnShape.SyncValue
        };
    }

    private static JsonScalarType MapClrToJson(ITypeSymbol type)
    {
        // Only the listed primitive types become Integer or Number. Others, such as sbyte, uint,
        // ulong, char or DateTime, fall through to String.
        return type.SpecialType switch
        {
            SpecialType.System_String => JsonScalarType.String,
            SpecialType.System_Boolean => JsonScalarType.Boolean,
            SpecialType.System_Byte or
            SpecialType.System_Int16 or
            SpecialType.System_Int32 or
            SpecialType.System_Int64 => JsonScalarType.Integer,
            SpecialType.System_Single or SpecialType.System_Double or SpecialType.System_Decimal => JsonScalarType.Number,
            _ => JsonScalarType.String
        };
    }

    private static ITypeSymbol UnwrapNullable(ITypeSymbol type)
    {
        // Only System.Nullable<T> is unwrapped. A nullable reference type such as string? is
        // returned unchanged and keeps its special type.
        if (type is INamedTypeSymbol named &&
            named.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T &&
            named.TypeArguments.Length == 1)
        {
            return named.TypeArguments[0];
        }

        return type;
    }

    private static bool IsCancellationToken(ITypeSymbol type)
    {
        // The match is made on the display text, so any type whose full name matches is accepted.
        return type.ToDisplayString(FullyQualified) == "global::System.Threading.CancellationToken";
    }

    private static AttributeData? FindAttribute(ImmutableArray<AttributeData> attributes, string metadataName)
    {
        foreach (var attribute in attributes)
        {
            // AttributeClass can be null when the attribute type does not resolve, and such
            // entries never match. If the attribute is applied more than once, the first match
            // wins.
            if (attribute.AttributeClass?.ToDisplayString(FullyQualified) == "global::" + metadataName)
            {
                return attribute;
            }
        }

        return null;
    }

    private static string ReadDescription(AttributeData attribute)
    {
        // A missing or non-string first positional argument gives an empty string, never null.
        if (attribute.ConstructorArguments.Length > 0 && attribute.ConstructorArguments[0].Value is string description)
        {
            return description;
        }

        return string.Empty;
    }

    private static string? ReadName(AttributeData attribute)
    {
        return ReadStringNamed(attribute, "Name");
    }

    private static string? ReadStringNamed(AttributeData attribute, string name)
    {
        foreach (var argument in attribute.NamedArguments)
        {
            // A named argument set explicitly to null is not a string, so it reads the same as an
            // absent one.
            if (argument.Key == name && argument.Value.Value is string value)
            {
                return value;
            }
        }

        return null;
    }

    private static bool ReadBoolNamed(AttributeData attribute, string name)
    {
        foreach (var argument in attribute.NamedArguments)
        {
            if (argument.Key == name && argument.Value.Value is bool value)
            {
                return value;
            }
        }

        return false;
    }

    private static ImmutableArray<string> ReadStringArrayNamed(AttributeData attribute, string name)
    {
        foreach (var argument in attribute.NamedArguments)
        {
            if (argument.Key == name && argument.Value.Kind == TypedConstantKind.Array)
            {
                // Null, empty and whitespace-only entries are dropped and the rest keep their
                // order, so ["a", " ", "b"] gives ["a", "b"].
                return argument.Value.Values
                    .Select(value => value.Value as string)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Cast<string>()
                    .ToImmutableArray();
            }
        }

        return ImmutableArray<string>.Empty;
    }

    private static string ReadEnumNamed(AttributeData attribute, string name, string enumGlobal, string defaultExpression, bool defaultIsExpression = false)
    {
        foreach (var argument in attribute.NamedArguments)
        {
            // Only a value boxed as int is recognised, which is how Roslyn stores an int-backed
            // enum constant; a value with any other underlying type leaves the default in place.
            if (argument.Key == name && argument.Value.Value is int enumValue)
            {
                return "(" + enumGlobal + ")" + enumValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        return defaultIsExpression ? defaultExpression : enumGlobal + "." + defaultExpression;
    }

    private static string ReadRisk(AttributeData attribute, string name)
    {
        foreach (var argument in attribute.NamedArguments)
        {
            if (argument.Key == name && argument.Value.Value is int value)
            {
                // Known numbers map to member names, so 2 gives ...BrinoRexToolRiskLevel.High. An
                // unlisted value such as 7 gives Low, the same as an absent argument.
                return "global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel." + RiskMemberName(value);
            }
        }

        return "global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low";
    }

    private static string ReadPlanningRole(AttributeData attribute, string name)
    {
        foreach (var argument in attribute.NamedArguments)
        {
            if (argument.Key == name && argument.Value.Value is int value)
            {
                // Only 1 maps to WorkflowRecipe; every other value, and an absent argument, gives
                // Default.
                return "global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole." + PlanningRoleMemberName(value);
            }
        }

        return "global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Default";
    }

    private static string RiskMemberName(int value) => value switch
    {
        1 => "Medium",
        2 => "High",
        3 => "Critical",
        _ => "Low"
    };

    private static string PlanningRoleMemberName(int value) => value switch
    {
        1 => "WorkflowRecipe",
        _ => "Default"
    };

    /// <summary>
    /// Names carry the global:: prefix, keyword spellings such as int for special types, and a
    /// trailing ? on nullable reference types. The string comparisons in this class for attributes,
    /// CancellationToken and task shapes depend on this exact form.
    /// </summary>
    private static readonly SymbolDisplayFormat FullyQualified = SymbolDisplayFormat.FullyQualifiedFormat
        .WithMiscellaneousOptions(
            SymbolDisplayMiscellaneousOptions.UseSpecialTypes |
            SymbolDisplayMiscellaneousOptions.IncludeNullableReferenceTypeModifier);
}
