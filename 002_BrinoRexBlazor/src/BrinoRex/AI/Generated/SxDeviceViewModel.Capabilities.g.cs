#nullable enable
#pragma warning disable 1591, 0649
namespace BrinoRex.AI.Generated
{
    /// <summary>
    /// Explicit capability owner wrapper for <see cref="global::BrinoRex.Blazor.Desktop.SxDeviceViewModel"/>.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("BrinoRex.AI.CapabilityGenerator", "1.0")]
    internal sealed class Generated_global__BrinoRex_Blazor_Desktop_SxDeviceViewModel_CapabilityProvider : global::BrinoRex.AI.Abstractions.Capabilities.IBrinoRexAgentCapabilityProvider
    {
        private readonly global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityActivation _activation;

        public Generated_global__BrinoRex_Blazor_Desktop_SxDeviceViewModel_CapabilityProvider(global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityActivation activation)
        {
            _activation = activation ?? throw new global::System.ArgumentNullException(nameof(activation));
        }

        public global::System.Collections.Generic.IReadOnlyList<global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor> GetCapabilities()
        {
            return new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor[]
            {
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: "set-device-emulation",
                    description: @"Turn device emulation on or off (show the whole app inside a simulated device, or return to normal).",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action,
                    inputSchema: new global::System.Text.Json.Nodes.JsonObject { ["type"] = "object", ["properties"] = new global::System.Text.Json.Nodes.JsonObject { ["enabled"] = new global::System.Text.Json.Nodes.JsonObject { ["type"] = "boolean" } }, ["required"] = new global::System.Text.Json.Nodes.JsonArray("enabled") },
                    category: @"device-emulation",
                    risk: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low,
                    requiresConfirmation: false,
                    activation: _activation)
                {
                    IsReadOnly = false,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.None,
                        IsIdempotent = false,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.Local | global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.SystemAssistant,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_set_device_emulation,
                    PlanningRole = global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Generic,
                    PlanningKeywords = global::System.Array.Empty<string>(),
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: "emulate-device",
                    description: @"Select a device by id and turn device emulation on (e.g. iphone-16-pro, ipad-air, pixel-9).",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action,
                    inputSchema: new global::System.Text.Json.Nodes.JsonObject { ["type"] = "object", ["properties"] = new global::System.Text.Json.Nodes.JsonObject { ["deviceId"] = new global::System.Text.Json.Nodes.JsonObject { ["type"] = "string" } }, ["required"] = new global::System.Text.Json.Nodes.JsonArray("deviceId") },
                    category: @"device-emulation",
                    risk: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low,
                    requiresConfirmation: false,
                    activation: _activation)
                {
                    IsReadOnly = false,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.None,
                        IsIdempotent = false,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.Local | global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.SystemAssistant,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_emulate_device,
                    PlanningRole = global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Generic,
                    PlanningKeywords = global::System.Array.Empty<string>(),
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: "rotate-emulated-device",
                    description: @"Rotate the emulated screen 90°: swap the adaptive window's width/height (portrait↔landscape), or cycle a device through its supported orientations.",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action,
                    inputSchema: new global::System.Text.Json.Nodes.JsonObject { ["type"] = "object", ["properties"] = new global::System.Text.Json.Nodes.JsonObject(), ["required"] = new global::System.Text.Json.Nodes.JsonArray() },
                    category: @"device-emulation",
                    risk: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low,
                    requiresConfirmation: false,
                    activation: _activation)
                {
                    IsReadOnly = false,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.None,
                        IsIdempotent = false,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.Local | global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.SystemAssistant,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_rotate_emulated_device,
                    PlanningRole = global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Generic,
                    PlanningKeywords = global::System.Array.Empty<string>(),
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: "set-emulated-fit-mode",
                    description: @"Set how the emulated screen fits the window: Actual, Fit or Fill.",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action,
                    inputSchema: new global::System.Text.Json.Nodes.JsonObject { ["type"] = "object", ["properties"] = new global::System.Text.Json.Nodes.JsonObject { ["mode"] = new global::System.Text.Json.Nodes.JsonObject { ["type"] = "string" } }, ["required"] = new global::System.Text.Json.Nodes.JsonArray("mode") },
                    category: @"device-emulation",
                    risk: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low,
                    requiresConfirmation: false,
                    activation: _activation)
                {
                    IsReadOnly = false,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.None,
                        IsIdempotent = false,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.Local | global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.SystemAssistant,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_set_emulated_fit_mode,
                    PlanningRole = global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Generic,
                    PlanningKeywords = global::System.Array.Empty<string>(),
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: "set-emulated-zoom",
                    description: @"Set the emulated screen zoom level (clamped 0.25–5.0) and switch to Zoom fit mode.",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action,
                    inputSchema: new global::System.Text.Json.Nodes.JsonObject { ["type"] = "object", ["properties"] = new global::System.Text.Json.Nodes.JsonObject { ["level"] = new global::System.Text.Json.Nodes.JsonObject { ["type"] = "number" } }, ["required"] = new global::System.Text.Json.Nodes.JsonArray("level") },
                    category: @"device-emulation",
                    risk: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low,
                    requiresConfirmation: false,
                    activation: _activation)
                {
                    IsReadOnly = false,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.None,
                        IsIdempotent = false,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.Local | global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.SystemAssistant,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_set_emulated_zoom,
                    PlanningRole = global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Generic,
                    PlanningKeywords = global::System.Array.Empty<string>(),
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: "set-emulated-device-frame",
                    description: @"Show or hide the device frame outline + chrome around the emulated screen.",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Action,
                    inputSchema: new global::System.Text.Json.Nodes.JsonObject { ["type"] = "object", ["properties"] = new global::System.Text.Json.Nodes.JsonObject { ["enabled"] = new global::System.Text.Json.Nodes.JsonObject { ["type"] = "boolean" } }, ["required"] = new global::System.Text.Json.Nodes.JsonArray("enabled") },
                    category: @"device-emulation",
                    risk: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low,
                    requiresConfirmation: false,
                    activation: _activation)
                {
                    IsReadOnly = false,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.None,
                        IsIdempotent = false,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                        ConfirmationTitle = null,
                        ConfirmationMessage = null,
                        SuccessMessage = null
                    },
                    PlatformExport = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.Local | global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.SystemAssistant,
                        AppleSchemaDomain = null,
                        AndroidCategory = null,
                        WindowsVerb = null,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false
                    },
                    Invoke = Invoke_Action_set_emulated_device_frame,
                    PlanningRole = global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Generic,
                    PlanningKeywords = global::System.Array.Empty<string>(),
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: "device-emulation-enabled",
                    description: @"Whether device emulation is active — the whole app shown inside a simulated device screen.",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State,
                    inputSchema: null,
                    category: @"device-emulation",
                    risk: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low,
                    requiresConfirmation: false,
                    activation: _activation)
                {
                    IsReadOnly = true,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.Read,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_device_emulation_enabled
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: "emulated-device",
                    description: @"The emulated device id (e.g. iphone-16-pro, ipad-air).",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State,
                    inputSchema: null,
                    category: @"device-emulation",
                    risk: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low,
                    requiresConfirmation: false,
                    activation: _activation)
                {
                    IsReadOnly = true,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.Read,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_emulated_device
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: "emulated-orientation",
                    description: @"Emulated screen rotation in degrees clockwise (0/90/180/270).",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State,
                    inputSchema: null,
                    category: @"device-emulation",
                    risk: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low,
                    requiresConfirmation: false,
                    activation: _activation)
                {
                    IsReadOnly = true,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.Read,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_emulated_orientation
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: "emulated-fit-mode",
                    description: @"How the emulated screen fits the window: Actual, Fit, Fill or Zoom.",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State,
                    inputSchema: null,
                    category: @"device-emulation",
                    risk: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low,
                    requiresConfirmation: false,
                    activation: _activation)
                {
                    IsReadOnly = true,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.Read,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_emulated_fit_mode
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: "emulated-scale",
                    description: @"The scale factor applied to fit the emulated screen into the window.",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State,
                    inputSchema: null,
                    category: @"device-emulation",
                    risk: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low,
                    requiresConfirmation: false,
                    activation: _activation)
                {
                    IsReadOnly = true,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.Read,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_emulated_scale
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: "emulated-device-frame",
                    description: @"Whether the device frame outline + chrome (notch, home indicator) is drawn.",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.State,
                    inputSchema: null,
                    category: @"device-emulation",
                    risk: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low,
                    requiresConfirmation: false,
                    activation: _activation)
                {
                    IsReadOnly = true,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.Read,
                        IsIdempotent = true
                    },
                    Invoke = Invoke_State_emulated_device_frame
                },
            };
        }

        private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_set_device_emulation(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var _owner = (global::BrinoRex.Blazor.Desktop.SxDeviceViewModel)owner;
                global::System.Boolean enabled = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceRequired<global::System.Boolean>(args, "enabled");
                _owner.SetEnabled(enabled);
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Success(
                    toolName: @"set-device-emulation",
                    message: null));
            }
            catch (global::System.Exception ex)
            {
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"set-device-emulation", ex));
            }
        }

        private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_emulate_device(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var _owner = (global::BrinoRex.Blazor.Desktop.SxDeviceViewModel)owner;
                global::System.String deviceId = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceRequired<global::System.String>(args, "deviceId");
                global::System.Boolean result = _owner.EmulateDevice(deviceId);
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue(@"emulate-device", result));
            }
            catch (global::System.Exception ex)
            {
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"emulate-device", ex));
            }
        }

        private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_rotate_emulated_device(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var _owner = (global::BrinoRex.Blazor.Desktop.SxDeviceViewModel)owner;

                global::System.Boolean result = _owner.Rotate();
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue(@"rotate-emulated-device", result));
            }
            catch (global::System.Exception ex)
            {
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"rotate-emulated-device", ex));
            }
        }

        private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_set_emulated_fit_mode(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var _owner = (global::BrinoRex.Blazor.Desktop.SxDeviceViewModel)owner;
                global::System.String mode = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceRequired<global::System.String>(args, "mode");
                global::System.Boolean result = _owner.SetFitMode(mode);
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue(@"set-emulated-fit-mode", result));
            }
            catch (global::System.Exception ex)
            {
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"set-emulated-fit-mode", ex));
            }
        }

        private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_set_emulated_zoom(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var _owner = (global::BrinoRex.Blazor.Desktop.SxDeviceViewModel)owner;
                global::System.Double level = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceRequired<global::System.Double>(args, "level");
                _owner.SetZoom(level);
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Success(
                    toolName: @"set-emulated-zoom",
                    message: null));
            }
            catch (global::System.Exception ex)
            {
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"set-emulated-zoom", ex));
            }
        }

        private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_set_emulated_device_frame(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var _owner = (global::BrinoRex.Blazor.Desktop.SxDeviceViewModel)owner;
                global::System.Boolean enabled = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceRequired<global::System.Boolean>(args, "enabled");
                _owner.SetDeviceFrame(enabled);
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Success(
                    toolName: @"set-emulated-device-frame",
                    message: null));
            }
            catch (global::System.Exception ex)
            {
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"set-emulated-device-frame", ex));
            }
        }

        private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_device_emulation_enabled(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var _owner = (global::BrinoRex.Blazor.Desktop.SxDeviceViewModel)owner;

                {
                    global::System.Boolean result = _owner.Enabled;
                    return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue(@"device-emulation-enabled", result));
                }
            }
            catch (global::System.Exception ex)
            {
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"device-emulation-enabled", ex));
            }
        }

        private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_emulated_device(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var _owner = (global::BrinoRex.Blazor.Desktop.SxDeviceViewModel)owner;

                {
                    global::System.String? result = _owner.ActiveProfileId;
                    return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue(@"emulated-device", result));
                }
            }
            catch (global::System.Exception ex)
            {
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"emulated-device", ex));
            }
        }

        private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_emulated_orientation(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var _owner = (global::BrinoRex.Blazor.Desktop.SxDeviceViewModel)owner;

                {
                    global::System.Double result = _owner.Orientation;
                    return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue(@"emulated-orientation", result));
                }
            }
            catch (global::System.Exception ex)
            {
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"emulated-orientation", ex));
            }
        }

        private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_emulated_fit_mode(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var _owner = (global::BrinoRex.Blazor.Desktop.SxDeviceViewModel)owner;

                {
                    global::System.String result = _owner.FitModeName;
                    return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue(@"emulated-fit-mode", result));
                }
            }
            catch (global::System.Exception ex)
            {
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"emulated-fit-mode", ex));
            }
        }

        private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_emulated_scale(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var _owner = (global::BrinoRex.Blazor.Desktop.SxDeviceViewModel)owner;

                {
                    global::System.Double result = _owner.ScalePercent;
                    return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue(@"emulated-scale", result));
                }
            }
            catch (global::System.Exception ex)
            {
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"emulated-scale", ex));
            }
        }

        private static global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_State_emulated_device_frame(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object?> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var _owner = (global::BrinoRex.Blazor.Desktop.SxDeviceViewModel)owner;

                {
                    global::System.Boolean result = _owner.ShowDeviceFrame;
                    return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.SuccessFromValue(@"emulated-device-frame", result));
                }
            }
            catch (global::System.Exception ex)
            {
                return new global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult>(global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"emulated-device-frame", ex));
            }
        }
    }
}
