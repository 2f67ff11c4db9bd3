#pragma warning disable
using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.Blazor;
using BrinoRex.Blazor.Desktop;

namespace BrinoRex.AI.Generated
{
	[GeneratedCode("BrinoRex.AI.CapabilityGenerator", "1.0")]
	internal sealed class Generated_global__BrinoRex_Blazor_Desktop_SxDesktopModel_CapabilityProvider : BrinoRex.AI.Abstractions.Capabilities.IBrinoRexAgentCapabilityProvider
	{
		private readonly BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityActivation _activation;

		public Generated_global__BrinoRex_Blazor_Desktop_SxDesktopModel_CapabilityProvider(BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityActivation activation)
		{
			_activation = activation ?? throw new System.ArgumentNullException(nameof(activation));
		}

		public System.Collections.Generic.IReadOnlyList<BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor> GetCapabilities()
		{
			return new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor[]
{
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("set-edit-mode", "Enable or disable edit mode (drag, resize, add and remove of widgets).", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["enabled"] = new JsonObject { ["type"] = "boolean" } }, ["required"] = new JsonArray { "enabled" } }, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_set_edit_mode, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("switch-profile", "Switch the active device/canvas profile (e.g. fill, iphone, ipad-portrait). Each profile has its own saved layout.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["profileId"] = new JsonObject { ["type"] = "string" } }, ["required"] = new JsonArray { "profileId" } }, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_switch_profile, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("set-device-frame", "Show or hide the device frame outline around a fixed device canvas.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["enabled"] = new JsonObject { ["type"] = "boolean" } }, ["required"] = new JsonArray { "enabled" } }, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_set_device_frame, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("set-square-cells", "Force widget cells to a square 1:1 shape, or let them fill the available space.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["square"] = new JsonObject { ["type"] = "boolean" } }, ["required"] = new JsonArray { "square" } }, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_set_square_cells, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("set-fit-mode", "Set how the canvas fits the container: Actual, Fit or Fill.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["mode"] = new JsonObject { ["type"] = "string" } }, ["required"] = new JsonArray { "mode" } }, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_set_fit_mode, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("set-layout-mode", "Set the desktop layout mode: Auto (follow the surface), HorizontalScroll, VerticalScroll or Paged.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["mode"] = new JsonObject { ["type"] = "string" } }, ["required"] = new JsonArray { "mode" } }, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_set_layout_mode, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("add-widget", "Add a widget of the given type to a desktop page, optionally at a size and grid position. Returns the new instance id.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["definitionId"] = new JsonObject { ["type"] = "string" }, ["size"] = new JsonObject { ["type"] = "string" }, ["pageId"] = new JsonObject { ["type"] = "string" }, ["column"] = new JsonObject { ["type"] = "integer" }, ["row"] = new JsonObject { ["type"] = "integer" } }, ["required"] = new JsonArray { "definitionId" } }, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_add_widget, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("remove-widget", "Remove a widget instance from the desktop.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["instanceId"] = new JsonObject { ["type"] = "string" } }, ["required"] = new JsonArray { "instanceId" } }, "desktop", BrinoRexToolRiskLevel.Medium, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_remove_widget, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("move-widget", "Move a widget to a free grid cell (column,row), optionally onto another page. The widget is PINNED there; other widgets stay put (no reflow). The cell must be free and in-bounds, else the move is a no-op.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["instanceId"] = new JsonObject { ["type"] = "string" }, ["column"] = new JsonObject { ["type"] = "integer" }, ["row"] = new JsonObject { ["type"] = "integer" }, ["pageId"] = new JsonObject { ["type"] = "string" } }, ["required"] = new JsonArray { "instanceId", "column", "row" } }, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_move_widget, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("resize-widget", "Resize a widget instance. Size is one of: Small, Wide, Tall, Large, WideLarge, TallLarge, ExtraLarge.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["instanceId"] = new JsonObject { ["type"] = "string" }, ["size"] = new JsonObject { ["type"] = "string" } }, ["required"] = new JsonArray { "instanceId", "size" } }, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_resize_widget, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("add-page", "Add a new desktop page (space). Returns the new page id.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["title"] = new JsonObject { ["type"] = "string" } }, ["required"] = new JsonArray { } }, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_add_page, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("remove-page", "Remove a desktop page and its widgets. The last remaining page cannot be removed.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["pageId"] = new JsonObject { ["type"] = "string" } }, ["required"] = new JsonArray { "pageId" } }, "desktop", BrinoRexToolRiskLevel.Medium, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_remove_page, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("switch-page", "Activate a desktop page by id.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["pageId"] = new JsonObject { ["type"] = "string" } }, ["required"] = new JsonArray { "pageId" } }, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_switch_page, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("reset-layout", "Reset the active profile's desktop to its default layout, discarding user changes.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action, new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { }, ["required"] = new JsonArray { } }, "desktop", BrinoRexToolRiskLevel.Medium, false, _activation) { IsReadOnly = false, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.WorkspaceMutation, IsIdempotent = false, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.Mcp, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_reset_layout, PlanningRole = BrinoRexToolPlanningRole.Candidate, PlanningKeywords = System.Array.Empty<string>() },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("active-page-id", "Id of the active desktop page.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.ReadOnly, IsIdempotent = true }, Invoke = Invoke_State_active_page_id },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("page-count", "Number of desktop pages (spaces) in the active profile.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.ReadOnly, IsIdempotent = true }, Invoke = Invoke_State_page_count },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("widget-count", "Total number of placed widgets across all pages of the active profile.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.ReadOnly, IsIdempotent = true }, Invoke = Invoke_State_widget_count },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("edit-mode", "Whether the desktop is in edit mode (drag / resize / add / remove enabled).", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.ReadOnly, IsIdempotent = true }, Invoke = Invoke_State_edit_mode },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("active-profile", "Active device/canvas profile id (e.g. fill, iphone, ipad-portrait).", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.ReadOnly, IsIdempotent = true }, Invoke = Invoke_State_active_profile },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("fit-mode", "How the canvas fits the container: Actual, Fit, Fill or Zoom.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.ReadOnly, IsIdempotent = true }, Invoke = Invoke_State_fit_mode },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("layout-mode", "The configured layout mode: Auto, HorizontalScroll, VerticalScroll or Paged.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.ReadOnly, IsIdempotent = true }, Invoke = Invoke_State_layout_mode },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("resolved-layout-mode", "The concrete layout mode in effect after resolving Auto: HorizontalScroll, VerticalScroll or Paged.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.ReadOnly, IsIdempotent = true }, Invoke = Invoke_State_resolved_layout_mode },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("available-widgets", "Compact JSON catalog of widgets that can be added to this desktop: id, displayName, defaultSize, and supportedSizes.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.ReadOnly, IsIdempotent = true }, Invoke = Invoke_State_available_widgets },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("layout-snapshot", "Compact JSON snapshot of the current desktop grid layout: active page, columns, row limits, widget placements, occupied cells, and free placement candidates by span. Read this before invoking layout-changing widget actions.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.ReadOnly, IsIdempotent = true }, Invoke = Invoke_State_layout_snapshot },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("device-frame", "Whether the device frame outline is shown around a fixed device canvas.", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.ReadOnly, IsIdempotent = true }, Invoke = Invoke_State_device_frame },
new BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor("square-cells", "Whether widget cells are forced to a square 1:1 shape (vs filling the available space).", BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State, null, "desktop", BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.ReadOnly, IsIdempotent = true }, Invoke = Invoke_State_square_cells }
};
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_set_edit_mode(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var enabled = GeneratedCapabilitySupport.CoerceRequired<bool>(args, "enabled");
				typedOwner.SetEditMode(enabled);
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Success("set-edit-mode", null));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("set-edit-mode", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_switch_profile(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var profileId = GeneratedCapabilitySupport.CoerceRequired<string>(args, "profileId");
				var AI__result = typedOwner.SwitchProfile(profileId);
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("switch-profile", AI__result));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("switch-profile", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_set_device_frame(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var enabled = GeneratedCapabilitySupport.CoerceRequired<bool>(args, "enabled");
				typedOwner.SetDeviceFrame(enabled);
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Success("set-device-frame", null));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("set-device-frame", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_set_square_cells(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var square = GeneratedCapabilitySupport.CoerceRequired<bool>(args, "square");
				typedOwner.SetSquareCells(square);
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Success("set-square-cells", null));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("set-square-cells", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_set_fit_mode(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var mode = GeneratedCapabilitySupport.CoerceRequired<string>(args, "mode");
				var AI__result = typedOwner.SetFitMode(mode);
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("set-fit-mode", AI__result));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("set-fit-mode", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_set_layout_mode(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var mode = GeneratedCapabilitySupport.CoerceRequired<string>(args, "mode");
				var AI__result = typedOwner.SetLayoutMode(mode);
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("set-layout-mode", AI__result));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("set-layout-mode", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_add_widget(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var definitionId = GeneratedCapabilitySupport.CoerceRequired<string>(args, "definitionId");
			var size = GeneratedCapabilitySupport.CoerceArgument<string?>(args, "size", null);
			var pageId = GeneratedCapabilitySupport.CoerceArgument<string?>(args, "pageId", null);
			var column = GeneratedCapabilitySupport.CoerceArgument<int>(args, "column", -1);
			var row = GeneratedCapabilitySupport.CoerceArgument<int>(args, "row", -1);
				var AI__result = typedOwner.AddWidget(definitionId, size, pageId, column, row);
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("add-widget", AI__result));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("add-widget", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_remove_widget(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var instanceId = GeneratedCapabilitySupport.CoerceRequired<string>(args, "instanceId");
				var AI__result = typedOwner.RemoveWidget(instanceId);
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("remove-widget", AI__result));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("remove-widget", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_move_widget(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var instanceId = GeneratedCapabilitySupport.CoerceRequired<string>(args, "instanceId");
			var column = GeneratedCapabilitySupport.CoerceRequired<int>(args, "column");
			var row = GeneratedCapabilitySupport.CoerceRequired<int>(args, "row");
			var pageId = GeneratedCapabilitySupport.CoerceArgument<string?>(args, "pageId", null);
				var AI__result = typedOwner.MoveWidget(instanceId, column, row, pageId);
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("move-widget", AI__result));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("move-widget", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_resize_widget(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var instanceId = GeneratedCapabilitySupport.CoerceRequired<string>(args, "instanceId");
			var size = GeneratedCapabilitySupport.CoerceRequired<string>(args, "size");
				var AI__result = typedOwner.ResizeWidget(instanceId, size);
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("resize-widget", AI__result));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("resize-widget", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_add_page(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var title = GeneratedCapabilitySupport.CoerceArgument<string?>(args, "title", null);
				var AI__result = typedOwner.AddPage(title);
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("add-page", AI__result));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("add-page", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_remove_page(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var pageId = GeneratedCapabilitySupport.CoerceRequired<string>(args, "pageId");
				var AI__result = typedOwner.RemovePage(pageId);
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("remove-page", AI__result));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("remove-page", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_switch_page(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var pageId = GeneratedCapabilitySupport.CoerceRequired<string>(args, "pageId");
				var AI__result = typedOwner.SwitchPage(pageId);
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("switch-page", AI__result));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("switch-page", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_reset_layout(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
				typedOwner.ResetLayout();
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Success("reset-layout", null));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("reset-layout", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_active_page_id(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var AI__value = typedOwner.ActivePageId;
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("active-page-id", AI__value));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("active-page-id", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_page_count(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var AI__value = typedOwner.PageCount;
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("page-count", AI__value));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("page-count", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_widget_count(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var AI__value = typedOwner.WidgetCount;
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("widget-count", AI__value));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("widget-count", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_edit_mode(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var AI__value = typedOwner.EditMode;
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("edit-mode", AI__value));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("edit-mode", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_active_profile(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var AI__value = typedOwner.ActiveProfileId;
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("active-profile", AI__value));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("active-profile", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_fit_mode(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var AI__value = typedOwner.FitModeName;
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("fit-mode", AI__value));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("fit-mode", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_layout_mode(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var AI__value = typedOwner.LayoutModeName;
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("layout-mode", AI__value));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("layout-mode", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_resolved_layout_mode(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var AI__value = typedOwner.ResolvedLayoutModeName;
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("resolved-layout-mode", AI__value));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("resolved-layout-mode", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_available_widgets(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var AI__value = typedOwner.AvailableWidgetsJson;
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("available-widgets", AI__value));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("available-widgets", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_layout_snapshot(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var AI__value = typedOwner.LayoutSnapshotJson;
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("layout-snapshot", AI__value));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("layout-snapshot", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_device_frame(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var AI__value = typedOwner.ShowDeviceFrame;
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("device-frame", AI__value));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("device-frame", ex));
			}
		}

		private static System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_square_cells(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
		{
			try
			{
				var typedOwner = (BrinoRex.Blazor.Desktop.SxDesktopModel)owner;
			var AI__value = typedOwner.SquareCells;
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.SuccessFromValue("square-cells", AI__value));
			}
			catch (System.Exception ex)
			{
				return new System.Threading.Tasks.ValueTask<BrinoRex.AI.Abstractions.BrinoRexToolResult>(GeneratedCapabilitySupport.Failure("square-cells", ex));
			}
		}
	}
}
