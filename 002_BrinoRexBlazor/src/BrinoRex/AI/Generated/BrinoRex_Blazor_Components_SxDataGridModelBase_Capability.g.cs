using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;

namespace BrinoRex.AI.Generated
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("BrinoRex.AI.CapabilityGenerator", "1.0")]
    internal sealed class Generated_global__BrinoRex_Blazor_Components_SxDataGridModelBase_CapabilityProvider : IBrinoRexAgentCapabilityProvider
    {
        private readonly BrinoRexAgentCapabilityActivation _activation;

        public Generated_global__BrinoRex_Blazor_Components_SxDataGridModelBase_CapabilityProvider(BrinoRexAgentCapabilityActivation activation)
        {
            _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        }

        public IReadOnlyList<BrinoRexAgentCapabilityDescriptor> GetCapabilities()
        {
            return new BrinoRexAgentCapabilityDescriptor[]
            {
                new BrinoRexAgentCapabilityDescriptor(@"refresh", @"Reload the grid's current data view", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{}, ["required"] = new JsonArray()}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_refresh,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"sort-by-column", @"Sort the grid by a column label, id, index, export header or filter property; direction is auto, ascending or descending", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["column"] = new JsonObject{["type"] = @"string"}, ["direction"] = new JsonObject{["type"] = @"string"}}, ["required"] = new JsonArray{"column"}}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_sort_by_column,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"clear-sort", @"Clear the active grid sort", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{}, ["required"] = new JsonArray()}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_clear_sort,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"apply-filter", @"Apply or replace a filter using the same expression syntax as the grid column menu", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["column"] = new JsonObject{["type"] = @"string"}, ["expression"] = new JsonObject{["type"] = @"string"}, ["enabled"] = new JsonObject{["type"] = @"boolean"}}, ["required"] = new JsonArray{"column", "expression"}}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_apply_filter,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"clear-filter", @"Clear a filter from one grid column", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["column"] = new JsonObject{["type"] = @"string"}}, ["required"] = new JsonArray{"column"}}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_clear_filter,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"set-filter-enabled", @"Enable or disable an existing column filter without removing it", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["column"] = new JsonObject{["type"] = @"string"}, ["enabled"] = new JsonObject{["type"] = @"boolean"}}, ["required"] = new JsonArray{"column", "enabled"}}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_set_filter_enabled,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"clear-all-filters", @"Clear every grid filter", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{}, ["required"] = new JsonArray()}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_clear_all_filters,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"apply-list-filter", @"Apply a checklist filter by matching exact option labels or values separated with |", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["column"] = new JsonObject{["type"] = @"string"}, ["values"] = new JsonObject{["type"] = @"string"}, ["enabled"] = new JsonObject{["type"] = @"boolean"}}, ["required"] = new JsonArray{"column", "values"}}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_apply_list_filter,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"go-to-page", @"Move the grid to a zero-based page index when pagination is enabled", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["pageIndex"] = new JsonObject{["type"] = @"integer"}}, ["required"] = new JsonArray{"pageIndex"}}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_go_to_page,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"set-items-per-page", @"Change the grid page size when pagination is enabled", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["itemsPerPage"] = new JsonObject{["type"] = @"integer"}}, ["required"] = new JsonArray{"itemsPerPage"}}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_set_items_per_page,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"set-column-width", @"Set an exact pixel width for a column when resizing is enabled", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["column"] = new JsonObject{["type"] = @"string"}, ["widthPixels"] = new JsonObject{["type"] = @"integer"}}, ["required"] = new JsonArray{"column", "widthPixels"}}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_set_column_width,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"expand-row-detail", @"Expand a row detail by zero-based visible row index", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["rowIndex"] = new JsonObject{["type"] = @"integer"}}, ["required"] = new JsonArray{"rowIndex"}}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_expand_row_detail,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"collapse-row-detail", @"Collapse a row detail by zero-based visible row index", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["rowIndex"] = new JsonObject{["type"] = @"integer"}}, ["required"] = new JsonArray{"rowIndex"}}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_collapse_row_detail,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"toggle-row-detail", @"Toggle a row detail by zero-based visible row index", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["rowIndex"] = new JsonObject{["type"] = @"integer"}}, ["required"] = new JsonArray{"rowIndex"}}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_toggle_row_detail,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"collapse-all-row-details", @"Collapse every expanded row detail", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{}, ["required"] = new JsonArray()}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_collapse_all_row_details,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"set-group-expanded", @"Expand or collapse a grouped row by its stable full-path key", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["groupKey"] = new JsonObject{["type"] = @"string"}, ["expanded"] = new JsonObject{["type"] = @"boolean"}}, ["required"] = new JsonArray{"groupKey", "expanded"}}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_set_group_expanded,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"expand-all-groups", @"Expand every grouped row in the current grid view", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{}, ["required"] = new JsonArray()}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_expand_all_groups,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"collapse-all-groups", @"Collapse every grouped row in the current grid view", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{}, ["required"] = new JsonArray()}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_collapse_all_groups,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"reorder-row", @"Raise a row reorder request by zero-based visible source and target row indexes", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["fromIndex"] = new JsonObject{["type"] = @"integer"}, ["toIndex"] = new JsonObject{["type"] = @"integer"}}, ["required"] = new JsonArray{"fromIndex", "toIndex"}}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_reorder_row,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"reset-column-widths", @"Reset grid column widths to their configured defaults", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{}, ["required"] = new JsonArray()}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_reset_column_widths,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"get-visible-rows", @"Return the currently loaded visible rows as display text keyed by column label", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["maxRows"] = new JsonObject{["type"] = @"integer"}}, ["required"] = new JsonArray()}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_get_visible_rows,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"export-csv", @"Export the currently loaded grid view as CSV text", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["fileName"] = new JsonObject{["type"] = @"string"}, ["includeHeaders"] = new JsonObject{["type"] = @"boolean"}, ["includeGroupRows"] = new JsonObject{["type"] = @"boolean"}}, ["required"] = new JsonArray()}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_export_csv,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"export-excel-xml", @"Export the currently loaded grid view as Excel-compatible SpreadsheetML XML", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["fileName"] = new JsonObject{["type"] = @"string"}, ["includeHeaders"] = new JsonObject{["type"] = @"boolean"}, ["includeGroupRows"] = new JsonObject{["type"] = @"boolean"}, ["worksheetName"] = new JsonObject{["type"] = @"string"}}, ["required"] = new JsonArray()}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_export_excel_xml,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"export-html-table", @"Export the currently loaded grid view as a standalone HTML table document", BrinoRexAgentCapabilityKind.Action, new JsonObject{["type"] = @"object", ["properties"] = new JsonObject{["fileName"] = new JsonObject{["type"] = @"string"}, ["includeHeaders"] = new JsonObject{["type"] = @"boolean"}, ["includeGroupRows"] = new JsonObject{["type"] = @"boolean"}, ["caption"] = new JsonObject{["type"] = @"string"}}, ["required"] = new JsonArray()}, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = BrinoRexPlatformExportTargets.Windows | BrinoRexPlatformExportTargets.Android,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_export_html_table,
                    PlanningRole = BrinoRexToolPlanningRole.ExecuteBySemantic,
                    PlanningKeywords = Array.Empty<string>()
                },
                new BrinoRexAgentCapabilityDescriptor(@"attached", @"Whether this model is attached to a live grid component", BrinoRexAgentCapabilityKind.State, null, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_attached
                },
                new BrinoRexAgentCapabilityDescriptor(@"loading", @"Whether the grid is currently loading rows", BrinoRexAgentCapabilityKind.State, null, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_loading
                },
                new BrinoRexAgentCapabilityDescriptor(@"error", @"The latest grid load error message; null when the grid has no load error", BrinoRexAgentCapabilityKind.State, null, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_error
                },
                new BrinoRexAgentCapabilityDescriptor(@"total-items", @"Total row count after filtering but before current-page slicing when known", BrinoRexAgentCapabilityKind.State, null, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_total_items
                },
                new BrinoRexAgentCapabilityDescriptor(@"displayed-items", @"Number of rows currently loaded and displayed by the grid", BrinoRexAgentCapabilityKind.State, null, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_displayed_items
                },
                new BrinoRexAgentCapabilityDescriptor(@"virtualized", @"Whether virtualized rendering is enabled", BrinoRexAgentCapabilityKind.State, null, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_virtualized
                },
                new BrinoRexAgentCapabilityDescriptor(@"columns", @"Grid column metadata including labels, sortability, visibility, filter state and width", BrinoRexAgentCapabilityKind.State, null, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_columns
                },
                new BrinoRexAgentCapabilityDescriptor(@"sort", @"The active sort column and direction", BrinoRexAgentCapabilityKind.State, null, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_sort
                },
                new BrinoRexAgentCapabilityDescriptor(@"filters", @"Active filter descriptors keyed by grid column/property", BrinoRexAgentCapabilityKind.State, null, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_filters
                },
                new BrinoRexAgentCapabilityDescriptor(@"pagination", @"Current pagination state, or disabled when no pagination state is attached", BrinoRexAgentCapabilityKind.State, null, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_pagination
                },
                new BrinoRexAgentCapabilityDescriptor(@"row-details", @"Row detail expansion capability and currently expanded row indexes", BrinoRexAgentCapabilityKind.State, null, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_row_details
                },
                new BrinoRexAgentCapabilityDescriptor(@"groups", @"Current grouped-row expansion state keyed by stable full group path", BrinoRexAgentCapabilityKind.State, null, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_groups
                },
                new BrinoRexAgentCapabilityDescriptor(@"row-reorder-enabled", @"Whether row reordering is enabled for the current grid view", BrinoRexAgentCapabilityKind.State, null, @"data-grid", BrinoRexToolRiskLevel.Low, false, _activation)
                {
                    IsReadOnly = true,
                    Semantics = new BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRexAgentSideEffect.External,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_row_reorder_enabled
                }
            };
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_refresh(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                return await GeneratedCapabilitySupport.CompleteAsync(@"refresh", target.RefreshAsync()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"refresh", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_sort_by_column(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var column = GeneratedCapabilitySupport.CoerceRequired<string>(args, @"column");
                var direction = GeneratedCapabilitySupport.CoerceArgument<string>(args, @"direction", @"auto");
                return await GeneratedCapabilitySupport.CompleteAsync(@"sort-by-column", target.SortByColumnAsync(column, direction)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"sort-by-column", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_clear_sort(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                return await GeneratedCapabilitySupport.CompleteAsync(@"clear-sort", target.ClearSortAsync()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"clear-sort", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_apply_filter(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var column = GeneratedCapabilitySupport.CoerceRequired<string>(args, @"column");
                var expression = GeneratedCapabilitySupport.CoerceRequired<string>(args, @"expression");
                var enabled = GeneratedCapabilitySupport.CoerceArgument<bool>(args, @"enabled", true);
                return await GeneratedCapabilitySupport.CompleteAsync(@"apply-filter", target.ApplyFilterAsync(column, expression, enabled)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"apply-filter", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_clear_filter(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var column = GeneratedCapabilitySupport.CoerceRequired<string>(args, @"column");
                return await GeneratedCapabilitySupport.CompleteAsync(@"clear-filter", target.ClearFilterAsync(column)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"clear-filter", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_set_filter_enabled(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var column = GeneratedCapabilitySupport.CoerceRequired<string>(args, @"column");
                var enabled = GeneratedCapabilitySupport.CoerceRequired<bool>(args, @"enabled");
                return await GeneratedCapabilitySupport.CompleteAsync(@"set-filter-enabled", target.SetFilterEnabledAsync(column, enabled)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"set-filter-enabled", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_clear_all_filters(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                return await GeneratedCapabilitySupport.CompleteAsync(@"clear-all-filters", target.ClearAllFiltersAsync()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"clear-all-filters", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_apply_list_filter(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var column = GeneratedCapabilitySupport.CoerceRequired<string>(args, @"column");
                var values = GeneratedCapabilitySupport.CoerceRequired<string>(args, @"values");
                var enabled = GeneratedCapabilitySupport.CoerceArgument<bool>(args, @"enabled", true);
                return await GeneratedCapabilitySupport.CompleteAsync(@"apply-list-filter", target.ApplyListFilterAsync(column, values, enabled)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"apply-list-filter", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_go_to_page(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var pageIndex = GeneratedCapabilitySupport.CoerceRequired<int>(args, @"pageIndex");
                return await GeneratedCapabilitySupport.CompleteAsync(@"go-to-page", target.GoToPageAsync(pageIndex)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"go-to-page", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_set_items_per_page(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var itemsPerPage = GeneratedCapabilitySupport.CoerceRequired<int>(args, @"itemsPerPage");
                return await GeneratedCapabilitySupport.CompleteAsync(@"set-items-per-page", target.SetItemsPerPageAsync(itemsPerPage)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"set-items-per-page", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_set_column_width(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var column = GeneratedCapabilitySupport.CoerceRequired<string>(args, @"column");
                var widthPixels = GeneratedCapabilitySupport.CoerceRequired<int>(args, @"widthPixels");
                return await GeneratedCapabilitySupport.CompleteAsync(@"set-column-width", target.SetColumnWidthAsync(column, widthPixels)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"set-column-width", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_expand_row_detail(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var rowIndex = GeneratedCapabilitySupport.CoerceRequired<int>(args, @"rowIndex");
                return await GeneratedCapabilitySupport.CompleteAsync(@"expand-row-detail", target.ExpandRowDetailAsync(rowIndex)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"expand-row-detail", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_collapse_row_detail(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var rowIndex = GeneratedCapabilitySupport.CoerceRequired<int>(args, @"rowIndex");
                return await GeneratedCapabilitySupport.CompleteAsync(@"collapse-row-detail", target.CollapseRowDetailAsync(rowIndex)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"collapse-row-detail", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_toggle_row_detail(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var rowIndex = GeneratedCapabilitySupport.CoerceRequired<int>(args, @"rowIndex");
                return await GeneratedCapabilitySupport.CompleteAsync(@"toggle-row-detail", target.ToggleRowDetailAsync(rowIndex)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"toggle-row-detail", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_collapse_all_row_details(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                return await GeneratedCapabilitySupport.CompleteAsync(@"collapse-all-row-details", target.CollapseAllRowDetailsAsync()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"collapse-all-row-details", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_set_group_expanded(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var groupKey = GeneratedCapabilitySupport.CoerceRequired<string>(args, @"groupKey");
                var expanded = GeneratedCapabilitySupport.CoerceRequired<bool>(args, @"expanded");
                return await GeneratedCapabilitySupport.CompleteAsync(@"set-group-expanded", target.SetGroupExpandedAsync(groupKey, expanded)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"set-group-expanded", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_expand_all_groups(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                return await GeneratedCapabilitySupport.CompleteAsync(@"expand-all-groups", target.ExpandAllGroupsAsync()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"expand-all-groups", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_collapse_all_groups(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                return await GeneratedCapabilitySupport.CompleteAsync(@"collapse-all-groups", target.CollapseAllGroupsAsync()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"collapse-all-groups", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_reorder_row(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var fromIndex = GeneratedCapabilitySupport.CoerceRequired<int>(args, @"fromIndex");
                var toIndex = GeneratedCapabilitySupport.CoerceRequired<int>(args, @"toIndex");
                return await GeneratedCapabilitySupport.CompleteAsync(@"reorder-row", target.ReorderRowAsync(fromIndex, toIndex)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"reorder-row", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_reset_column_widths(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                return await GeneratedCapabilitySupport.CompleteAsync(@"reset-column-widths", target.ResetColumnWidthsAsync()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"reset-column-widths", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_get_visible_rows(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var maxRows = GeneratedCapabilitySupport.CoerceArgument<int>(args, @"maxRows", 20);
                return await GeneratedCapabilitySupport.CompleteAsync<IReadOnlyList<global::BrinoRex.Blazor.Components.SxDataGridRowAgentState>>(@"get-visible-rows", target.GetVisibleRowsAsync(maxRows)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"get-visible-rows", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_export_csv(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var fileName = GeneratedCapabilitySupport.CoerceArgument<string>(args, @"fileName", @"data-grid.csv");
                var includeHeaders = GeneratedCapabilitySupport.CoerceArgument<bool>(args, @"includeHeaders", true);
                var includeGroupRows = GeneratedCapabilitySupport.CoerceArgument<bool>(args, @"includeGroupRows", false);
                return await GeneratedCapabilitySupport.CompleteAsync<global::BrinoRex.Blazor.Components.SxDataGridFileExport>(@"export-csv", target.ExportCsvAsync(fileName, includeHeaders, includeGroupRows)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"export-csv", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_export_excel_xml(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var fileName = GeneratedCapabilitySupport.CoerceArgument<string>(args, @"fileName", @"data-grid.xml");
                var includeHeaders = GeneratedCapabilitySupport.CoerceArgument<bool>(args, @"includeHeaders", true);
                var includeGroupRows = GeneratedCapabilitySupport.CoerceArgument<bool>(args, @"includeGroupRows", false);
                var worksheetName = GeneratedCapabilitySupport.CoerceArgument<string>(args, @"worksheetName", @"Export");
                return await GeneratedCapabilitySupport.CompleteAsync<global::BrinoRex.Blazor.Components.SxDataGridFileExport>(@"export-excel-xml", target.ExportExcelXmlAsync(fileName, includeHeaders, includeGroupRows, worksheetName)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"export-excel-xml", ex);
            }
        }

        private static async ValueTask<BrinoRexToolResult> Invoke_Action_export_html_table(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var fileName = GeneratedCapabilitySupport.CoerceArgument<string>(args, @"fileName", @"data-grid.html");
                var includeHeaders = GeneratedCapabilitySupport.CoerceArgument<bool>(args, @"includeHeaders", true);
                var includeGroupRows = GeneratedCapabilitySupport.CoerceArgument<bool>(args, @"includeGroupRows", true);
                var caption = GeneratedCapabilitySupport.CoerceArgument<string?>(args, @"caption", null);
                return await GeneratedCapabilitySupport.CompleteAsync<global::BrinoRex.Blazor.Components.SxDataGridFileExport>(@"export-html-table", target.ExportHtmlTableAsync(fileName, includeHeaders, includeGroupRows, caption)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return GeneratedCapabilitySupport.Failure(@"export-html-table", ex);
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_attached(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var value = target.Attached;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(@"attached", value));
            }
            catch (Exception ex)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(@"attached", ex));
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_loading(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var value = target.Loading;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(@"loading", value));
            }
            catch (Exception ex)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(@"loading", ex));
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_error(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var value = target.ErrorMessage;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(@"error", value));
            }
            catch (Exception ex)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(@"error", ex));
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_total_items(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var value = target.TotalItemCount;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(@"total-items", value));
            }
            catch (Exception ex)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(@"total-items", ex));
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_displayed_items(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var value = target.DisplayedItemCount;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(@"displayed-items", value));
            }
            catch (Exception ex)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(@"displayed-items", ex));
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_virtualized(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var value = target.Virtualized;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(@"virtualized", value));
            }
            catch (Exception ex)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(@"virtualized", ex));
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_columns(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var value = target.Columns;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(@"columns", value));
            }
            catch (Exception ex)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(@"columns", ex));
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_sort(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var value = target.Sort;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(@"sort", value));
            }
            catch (Exception ex)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(@"sort", ex));
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_filters(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var value = target.Filters;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(@"filters", value));
            }
            catch (Exception ex)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(@"filters", ex));
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_pagination(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var value = target.Pagination;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(@"pagination", value));
            }
            catch (Exception ex)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(@"pagination", ex));
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_row_details(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var value = target.RowDetails;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(@"row-details", value));
            }
            catch (Exception ex)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(@"row-details", ex));
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_groups(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var value = target.Groups;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(@"groups", value));
            }
            catch (Exception ex)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(@"groups", ex));
            }
        }

        private static ValueTask<BrinoRexToolResult> Invoke_State_row_reorder_enabled(object owner, IReadOnlyDictionary<string, object?> args, CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Components.SxDataGridModelBase)owner;
                var value = target.RowReorderEnabled;
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue(@"row-reorder-enabled", value));
            }
            catch (Exception ex)
            {
                return new ValueTask<BrinoRexToolResult>(GeneratedCapabilitySupport.Failure(@"row-reorder-enabled", ex));
            }
        }
    }
}
