#nullable enable
#pragma warning disable 1591

namespace BrinoRex.AI.Generated
{
using global::System;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("BrinoRex.AI.CapabilityGenerator", "1.0")]
internal sealed class Generated_global__BrinoRex_Blazor_Components_SxPivotGridModelBase_CapabilityProvider : global::BrinoRex.AI.Abstractions.Capabilities.IBrinoRexAgentCapabilityProvider
{
    private readonly global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityActivation _activation;

    public Generated_global__BrinoRex_Blazor_Components_SxPivotGridModelBase_CapabilityProvider(global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityActivation activation)
    {
        _activation = activation ?? throw new global::System.ArgumentNullException(nameof(activation));
    }

    public global::System.Collections.Generic.IReadOnlyList<global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor> GetCapabilities()
    {
        return new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor[]
        {
            new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("export-csv", "Export the rendered pivot grid as CSV text", global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new global::System.Text.Json.Nodes.JsonObject { ["type"] = "object", ["properties"] = new global::System.Text.Json.Nodes.JsonObject(), ["required"] = new global::System.Text.Json.Nodes.JsonArray() }, "pivot-grid", global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Normal, requiresElicitation: false, _activation) { IsReadOnly = true, Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics { SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.ReadsData, IsIdempotent = true, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentPlatformExportMetadata { Targets = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.Json | global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.Csv, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_export_csv, PlanningRole = global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Generic, PlanningKeywords = global::System.Array.Empty<string>() },
            new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("attached", "Whether this model is attached to a live pivot grid", global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "pivot-grid", global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Normal, requiresElicitation: false, _activation) { IsReadOnly = true, Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics { SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.ReadsData, IsIdempotent = true }, Invoke = Invoke_State_attached },
            new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("source-items", "Number of source items currently available to the pivot grid", global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "pivot-grid", global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Normal, requiresElicitation: false, _activation) { IsReadOnly = true, Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics { SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.ReadsData, IsIdempotent = true }, Invoke = Invoke_State_source_items },
            new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("row-dimensions", "Pivot row dimension headers", global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "pivot-grid", global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Normal, requiresElicitation: false, _activation) { IsReadOnly = true, Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics { SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.ReadsData, IsIdempotent = true }, Invoke = Invoke_State_row_dimensions },
            new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("column-dimensions", "Pivot column dimension headers", global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "pivot-grid", global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Normal, requiresElicitation: false, _activation) { IsReadOnly = true, Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics { SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.ReadsData, IsIdempotent = true }, Invoke = Invoke_State_column_dimensions },
            new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("measures", "Pivot measure headers", global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "pivot-grid", global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Normal, requiresElicitation: false, _activation) { IsReadOnly = true, Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics { SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.ReadsData, IsIdempotent = true }, Invoke = Invoke_State_measures },
            new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("pivot-rows", "Number of rendered pivot rows", global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "pivot-grid", global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Normal, requiresElicitation: false, _activation) { IsReadOnly = true, Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics { SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.ReadsData, IsIdempotent = true }, Invoke = Invoke_State_pivot_rows },
            new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("pivot-column-groups", "Number of rendered pivot column groups", global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "pivot-grid", global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Normal, requiresElicitation: false, _activation) { IsReadOnly = true, Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics { SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.ReadsData, IsIdempotent = true }, Invoke = Invoke_State_pivot_column_groups },
        };
    }

    private static async global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_export_csv(object owner, global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args, global::System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            var typedOwner = (global::BrinoRex.Blazor.Components.SxPivotGridModelBase)owner;
            return await global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CompleteAsync("export-csv", typedOwner.ExportCsvAsync()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure("export-csv", ex);
        }
    }

    private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_attached(object owner, global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args, global::System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            var typedOwner = (global::BrinoRex.Blazor.Components.SxPivotGridModelBase)owner;
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue("attached", typedOwner.Attached));
        }
        catch (Exception ex)
        {
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure("attached", ex));
        }
    }

    private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_source_items(object owner, global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args, global::System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            var typedOwner = (global::BrinoRex.Blazor.Components.SxPivotGridModelBase)owner;
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue("source-items", typedOwner.SourceItemCount));
        }
        catch (Exception ex)
        {
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure("source-items", ex));
        }
    }

    private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_row_dimensions(object owner, global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args, global::System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            var typedOwner = (global::BrinoRex.Blazor.Components.SxPivotGridModelBase)owner;
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue("row-dimensions", typedOwner.RowDimensions));
        }
        catch (Exception ex)
        {
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure("row-dimensions", ex));
        }
    }

    private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_column_dimensions(object owner, global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args, global::System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            var typedOwner = (global::BrinoRex.Blazor.Components.SxPivotGridModelBase)owner;
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue("column-dimensions", typedOwner.ColumnDimensions));
        }
        catch (Exception ex)
        {
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure("column-dimensions", ex));
        }
    }

    private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_measures(object owner, global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args, global::System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            var typedOwner = (global::BrinoRex.Blazor.Components.SxPivotGridModelBase)owner;
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue("measures", typedOwner.Measures));
        }
        catch (Exception ex)
        {
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure("measures", ex));
        }
    }

    private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_pivot_rows(object owner, global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args, global::System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            var typedOwner = (global::BrinoRex.Blazor.Components.SxPivotGridModelBase)owner;
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue("pivot-rows", typedOwner.PivotRowCount));
        }
        catch (Exception ex)
        {
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure("pivot-rows", ex));
        }
    }

    private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_pivot_column_groups(object owner, global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args, global::System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            var typedOwner = (global::BrinoRex.Blazor.Components.SxPivotGridModelBase)owner;
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue("pivot-column-groups", typedOwner.PivotColumnGroupCount));
        }
        catch (Exception ex)
        {
            return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure("pivot-column-groups", ex));
        }
    }
}
}
