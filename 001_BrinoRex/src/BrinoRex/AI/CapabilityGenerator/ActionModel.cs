using System.Collections.Immutable;

namespace BrinoRex.AI.CapabilityGenerator;

/// <summary>One [AIAction] method's complete extracted schema. Drives code emission.</summary>
internal sealed record ActionModel(
    string MethodName,
    string CapabilityName,
    string Description,
    string Domain,
    string Risk,
    bool RequiresPermission,
    bool ReadOnly,
    string SideEffect,
    bool IsIdempotent,
    bool IsDestructive,
    bool RequiresUserVisibleConfirmation,
    string ConfirmationTitle,
    string ConfirmationMessage,
    string SuccessMessage,
    string PlatformTargets,
    string AppleSchemaDomain,
    string AndroidCategory,
    string WindowsVerb,
    bool AllowExternalAssistants,
    bool AllowWhenAppNotRunning,
    string EntityKind,
    string EntityIdParameter,
    string EntityQueryCapabilityName,
    bool EntityCanIndex,
    string PlanningRole,
    ImmutableArray<string> PlanningKeywords,
    ImmutableArray<ParamModel> Parameters,
    bool HasCancellationToken,
    ReturnShape ReturnShape);

/// <summary>A handler parameter extracted from the method signature.</summary>
internal sealed record ParamModel(
    string Name,
    JsonScalarType JsonType,
    bool IsEnum,
    ImmutableArray<string> EnumNames,
    bool IsOptional,
    string CoerceTypeExpression,
    string DefaultValueExpression);
