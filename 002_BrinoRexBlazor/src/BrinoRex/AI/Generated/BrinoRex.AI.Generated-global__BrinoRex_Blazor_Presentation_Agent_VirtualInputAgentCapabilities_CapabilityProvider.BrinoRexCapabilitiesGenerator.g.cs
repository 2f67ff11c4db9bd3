#nullable enable
namespace BrinoRex.AI.Generated
{
    [System.CodeDom.Compiler.GeneratedCode("BrinoRex.AI.CapabilityGenerator", "1.0")]
    internal sealed class Generated_global__BrinoRex_Blazor_Presentation_Agent_VirtualInputAgentCapabilities_CapabilityProvider
        : global::BrinoRex.AI.Abstractions.Capabilities.IBrinoRexAgentCapabilityProvider
    {
        private readonly global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityActivation _activation;

        public Generated_global__BrinoRex_Blazor_Presentation_Agent_VirtualInputAgentCapabilities_CapabilityProvider(global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityActivation activation)
        {
            _activation = activation ?? throw new global::System.ArgumentNullException(nameof(activation));
        }

        public global::System.Collections.Generic.IReadOnlyList<global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor> GetCapabilities()
        {
            return new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor[]
            {
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: @"list-virtual-input-targets",
                    description: @"List visible WebView targets for virtual input. Use this before acting when a user names a visible button, input, list, canvas, drag row, or gesture area. rootSelector can restrict search, for example [data-vi-demo-page]. The result includes selectors, roles, names, rects, disabled state, and supported actions.",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Tool,
                    parametersSchema: new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                    {
                        new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"object"),
                        new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("properties", new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                        {
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("query",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"string"),
                                })),
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("rootSelector",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"string"),
                                })),
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("includeDisabled",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"boolean"),
                                })),
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("maxResults",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"integer"),
                                })),
                        })),
                        new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("required", new global::System.Text.Json.Nodes.JsonArray()),
                    }),
                    permissionGroup: @"diagnostics",
                    riskLevel: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.ReadOnly,
                    requiresExternalSideEffects: false,
                    activation: _activation)
                {
                    IsReadOnly = true,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.Inspect,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                    },
                    PlatformExport = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.AppleAppIntents | global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.AndroidAppFunctions,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false,
                    },
                    Invoke = Invoke_Action_list_virtual_input_targets,
                    PlanningRole = global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Preferred,
                    PlanningKeywords = new string[]
                    {
                        @"virtual input",
                        @"visible targets",
                        @"button",
                        @"input",
                        @"list",
                        @"canvas",
                        @"drag",
                        @"gesture",
                        @"虚拟输入",
                        @"可见目标",
                        @"按钮",
                        @"文本框",
                        @"列表",
                        @"画板",
                        @"拖拽",
                        @"手势",
                    },
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: @"get-virtual-input-interaction-map",
                    description: @"Get the current WebView interaction map before planning virtual input. Use this when the user names a page, dialog, form field, navigation item, button, list, canvas, or gesture surface. It returns current page context, visible navigation, dialogs, forms, controls, hit boxes, supported actions, semantic intents, and static page entries from route and PresentationModel catalogs. Prefer this over guessing selectors or asking the user for JSON.",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Tool,
                    parametersSchema: new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                    {
                        new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"object"),
                        new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("properties", new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                        {
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("rootSelector",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"string"),
                                })),
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("query",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"string"),
                                })),
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("includeHidden",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"boolean"),
                                })),
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("maxControls",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"integer"),
                                })),
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("includeStaticPages",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"boolean"),
                                })),
                        })),
                        new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("required", new global::System.Text.Json.Nodes.JsonArray()),
                    }),
                    permissionGroup: @"diagnostics",
                    riskLevel: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.ReadOnly,
                    requiresExternalSideEffects: false,
                    activation: _activation)
                {
                    IsReadOnly = true,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.Inspect,
                        IsIdempotent = true,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = false,
                    },
                    PlatformExport = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.AppleAppIntents | global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.AndroidAppFunctions,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false,
                    },
                    Invoke = Invoke_Action_get_virtual_input_interaction_map,
                    PlanningRole = global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Preferred,
                    PlanningKeywords = new string[]
                    {
                        @"interaction map",
                        @"screen map",
                        @"page map",
                        @"dialog",
                        @"form",
                        @"field",
                        @"navigation",
                        @"button",
                        @"input",
                        @"visible controls",
                        @"static pages",
                        @"agent map",
                        @"交互地图",
                        @"屏幕地图",
                        @"页面地图",
                        @"弹窗",
                        @"表单",
                        @"字段",
                        @"导航",
                        @"按钮",
                        @"输入框",
                        @"可见控件",
                        @"静态页面",
                    },
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: @"execute-virtual-input-action",
                    description: @"Execute one WebView virtual input action. Pass json as a VirtualInputActionRequest, for example {""type"":""click"",""target"":{""kind"":""selector"",""selector"":""button[aria-label='Save']""}}. Supported action types are exactly: click, doubleClick, rightClick, longPress, type, key, selectText, scroll, wheel, drag, drawText, pointer, touch, gesture, wait. Use text for type/drawText/selectText actions and key for key actions such as Enter, Escape, or Tab. For drawing text on a canvas/pad, prefer type='drawText' with text plus the drawing-pad selector returned by list-virtual-input-targets; it still dispatches visible drag strokes, not a hidden page recipe. This dispatches real DOM/WebView events and can show the visual cursor, trail, ripple, and gesture overlay.",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Tool,
                    parametersSchema: new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                    {
                        new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"object"),
                        new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("properties", new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                        {
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("json",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"string"),
                                })),
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("visual",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"boolean"),
                                })),
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("visualDurationMs",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"integer"),
                                })),
                        })),
                        new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("required", new global::System.Text.Json.Nodes.JsonArray(@"json")),
                    }),
                    permissionGroup: @"diagnostics",
                    riskLevel: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.High,
                    requiresExternalSideEffects: false,
                    activation: _activation)
                {
                    IsReadOnly = false,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.MutateState,
                        IsIdempotent = false,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = true,
                    },
                    PlatformExport = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.AppleAppIntents | global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.AndroidAppFunctions,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false,
                    },
                    Invoke = Invoke_Action_execute_virtual_input_action,
                    PlanningRole = global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Preferred,
                    PlanningKeywords = new string[]
                    {
                        @"virtual input",
                        @"mouse",
                        @"pointer",
                        @"click",
                        @"double click",
                        @"right click",
                        @"long press",
                        @"keyboard",
                        @"touch",
                        @"gesture",
                        @"drag",
                        @"scroll",
                        @"canvas",
                        @"虚拟输入",
                        @"鼠标",
                        @"光标",
                        @"点击",
                        @"双击",
                        @"右键",
                        @"长按",
                        @"键盘",
                        @"触控",
                        @"手势",
                        @"拖拽",
                        @"滚动",
                        @"画板",
                    },
                },
                new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityDescriptor(
                    name: @"execute-virtual-input-sequence",
                    description: @"Execute a WebView virtual input sequence from explicit JSON. Pass json as a VirtualInputSequenceRequest: {""mode"":""fast"",""actions"":[VirtualInputActionRequest...],""visual"":true}. Do not ask the user for JSON; translate the user's natural-language task into actions yourself. Default to mode='fast' for visible skilled-human pacing. Use mode='demo' only when the user asks for narrated/slower walkthrough captions. Every mode shows the virtual cursor, trail, ripple, drag ghost, and gesture markers by default; set visual=false only when the user explicitly asks for non-visual/background execution. For drawing text on a pad, use action type drawText with the listed pad selector and requested text; do not invent separate tools such as virtual_input_write_text.",
                    kind: global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilityKind.Tool,
                    parametersSchema: new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                    {
                        new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"object"),
                        new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("properties", new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                        {
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("json",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"string"),
                                })),
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("visual",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"boolean"),
                                })),
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("visualDurationMs",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"integer"),
                                })),
                            new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("defaultDelayMs",
                                new global::System.Text.Json.Nodes.JsonObject(new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>[]
                                {
                                    new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("type", @"integer"),
                                })),
                        })),
                        new global::System.Collections.Generic.KeyValuePair<string, global::System.Text.Json.Nodes.JsonNode?>("required", new global::System.Text.Json.Nodes.JsonArray(@"json")),
                    }),
                    permissionGroup: @"diagnostics",
                    riskLevel: global::BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.High,
                    requiresExternalSideEffects: false,
                    activation: _activation)
                {
                    IsReadOnly = false,
                    Semantics = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentCapabilitySemantics
                    {
                        SideEffect = BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSideEffect.MutateState,
                        IsIdempotent = false,
                        IsDestructive = false,
                        RequiresUserVisibleConfirmation = true,
                    },
                    PlatformExport = new global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentPlatformExportMetadata
                    {
                        Targets = global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.AppleAppIntents | global::BrinoRex.AI.Abstractions.Capabilities.BrinoRexPlatformExportTargets.AndroidAppFunctions,
                        AllowExternalAssistants = false,
                        AllowWhenAppNotRunning = false,
                    },
                    Invoke = Invoke_Action_execute_virtual_input_sequence,
                    PlanningRole = global::BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Preferred,
                    PlanningKeywords = new string[]
                    {
                        @"virtual input",
                        @"sequence",
                        @"demo",
                        @"complete demo",
                        @"mouse",
                        @"pointer",
                        @"click",
                        @"double click",
                        @"right click",
                        @"long press",
                        @"type",
                        @"copy",
                        @"paste",
                        @"delete",
                        @"drag",
                        @"scroll",
                        @"touch",
                        @"gesture",
                        @"pinch",
                        @"rotate",
                        @"swipe",
                        @"canvas",
                        @"draw",
                        @"虚拟输入",
                        @"序列",
                        @"演示",
                        @"完整演示",
                        @"全部",
                        @"鼠标",
                        @"光标",
                        @"点击",
                        @"双击",
                        @"右键",
                        @"长按",
                        @"输入",
                        @"复制",
                        @"粘贴",
                        @"删除",
                        @"拖拽",
                        @"滚动",
                        @"多触点",
                        @"手势",
                        @"捏合",
                        @"旋转",
                        @"滑动",
                        @"画板",
                        @"绘制",
                    },
                },
            };
        }

        private static async global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_list_virtual_input_targets(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var typedOwner = (global::BrinoRex.Blazor.Presentation.Agent.VirtualInputAgentCapabilities)owner;
                var query = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<string>(args, "query", null);
                var rootSelector = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<string>(args, "rootSelector", null);
                var includeDisabled = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<bool>(args, "includeDisabled", false);
                var maxResults = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<int>(args, "maxResults", 48);
                return await global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CompleteAsync(@"list-virtual-input-targets", typedOwner.ListVirtualInputTargetsAsync(query, rootSelector, includeDisabled, maxResults)).ConfigureAwait(false);
            }
            catch (global::System.Exception ex)
            {
                return global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"list-virtual-input-targets", ex);
            }
        }

        private static async global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_get_virtual_input_interaction_map(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var typedOwner = (global::BrinoRex.Blazor.Presentation.Agent.VirtualInputAgentCapabilities)owner;
                var rootSelector = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<string>(args, "rootSelector", null);
                var query = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<string>(args, "query", null);
                var includeHidden = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<bool>(args, "includeHidden", false);
                var maxControls = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<int>(args, "maxControls", 180);
                var includeStaticPages = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<bool>(args, "includeStaticPages", true);
                return await global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CompleteAsync(@"get-virtual-input-interaction-map", typedOwner.GetVirtualInputInteractionMapAsync(rootSelector, query, includeHidden, maxControls, includeStaticPages, cancellationToken)).ConfigureAwait(false);
            }
            catch (global::System.Exception ex)
            {
                return global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"get-virtual-input-interaction-map", ex);
            }
        }

        private static async global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_execute_virtual_input_action(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var typedOwner = (global::BrinoRex.Blazor.Presentation.Agent.VirtualInputAgentCapabilities)owner;
                var json = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceRequired<string>(args, "json");
                var visual = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<bool>(args, "visual", true);
                var visualDurationMs = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<int>(args, "visualDurationMs", 800);
                return await global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CompleteAsync(@"execute-virtual-input-action", typedOwner.ExecuteVirtualInputActionAsync(json, visual, visualDurationMs, cancellationToken)).ConfigureAwait(false);
            }
            catch (global::System.Exception ex)
            {
                return global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"execute-virtual-input-action", ex);
            }
        }

        private static async global::System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_execute_virtual_input_sequence(
            object owner,
            global::System.Collections.Generic.IReadOnlyDictionary<string, object> args,
            global::System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var typedOwner = (global::BrinoRex.Blazor.Presentation.Agent.VirtualInputAgentCapabilities)owner;
                var json = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceRequired<string>(args, "json");
                var visual = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<bool>(args, "visual", true);
                var visualDurationMs = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<int>(args, "visualDurationMs", 800);
                var defaultDelayMs = global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CoerceArgument<int>(args, "defaultDelayMs", 70);
                return await global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.CompleteAsync(@"execute-virtual-input-sequence", typedOwner.ExecuteVirtualInputSequenceAsync(json, visual, visualDurationMs, defaultDelayMs, cancellationToken)).ConfigureAwait(false);
            }
            catch (global::System.Exception ex)
            {
                return global::BrinoRex.AI.Runtime.Capabilities.GeneratedCapabilitySupport.Failure(@"execute-virtual-input-sequence", ex);
            }
        }
    }
}
#nullable restore
