#nullable enable
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.AI.Runtime.Capabilities;

namespace BrinoRex.AI.Generated
{
    [System.CodeDom.Compiler.GeneratedCode("BrinoRex.AI.CapabilityGenerator", "1.0")]
    internal sealed class Generated_global__BrinoRex_Blazor_Presentation_Agent_AgentOperatingContextCapabilities_CapabilityProvider : IBrinoRexAgentCapabilityProvider
    {
        private readonly BrinoRexAgentCapabilityActivation _activation;

        public Generated_global__BrinoRex_Blazor_Presentation_Agent_AgentOperatingContextCapabilities_CapabilityProvider(BrinoRexAgentCapabilityActivation activation)
        {
            _activation = activation ?? throw new System.ArgumentNullException(nameof(activation));
        }

        /// <inheritdoc />
        public System.Collections.Generic.IReadOnlyList<BrinoRexAgentCapabilityDescriptor> GetCapabilities()
        {
            return [
                new BrinoRexAgentCapabilityDescriptor("get-agent-operating-context", "Get a minimal current UI discovery context before acting. It returns current route, page candidates, visible-control candidates, and primitive next-tool hints. It does not execute, route, or complete a plan. Ask for capabilities/live objects only when you need more detail, or use list-agent-tools to search exact callable tools.", BrinoRexAgentCapabilityKind.Action, new System.Text.Json.Nodes.JsonObject { ["type"] = "object", ["properties"] = new System.Text.Json.Nodes.JsonObject { ["task"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" }, ["rootSelector"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" }, ["targetRoute"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string" }, ["includeInteractionMap"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean" }, ["includeCapabilities"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean" }, ["includeLiveObjects"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean" }, ["includeControls"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "boolean" }, ["maxControls"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer" }, ["maxCapabilities"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "integer" } }, ["required"] = new System.Text.Json.Nodes.JsonArray() }, "agent-context", BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low, false, _activation) { IsReadOnly = true, Semantics = new BrinoRexAgentCapabilitySemantics { SideEffect = BrinoRexAgentSideEffect.Read, IsIdempotent = true, IsDestructive = false, RequiresUserVisibleConfirmation = false, ConfirmationTitle = null, ConfirmationMessage = null, SuccessMessage = null }, PlatformExport = new BrinoRexAgentPlatformExportMetadata { Targets = BrinoRexPlatformExportTargets.AppCleanTools, AppleSchemaDomain = null, AndroidCategory = null, WindowsVerb = null, AllowExternalAssistants = false, AllowWhenAppNotRunning = false }, Invoke = Invoke_Action_get_agent_operating_context, PlanningRole = BrinoRex.AI.Abstractions.BrinoRexToolPlanningRole.Discovery, PlanningKeywords = ["open page", "navigate", "go to", "click", "double click", "right click", "long press", "button", "form", "dialog", "input", "type", "copy", "paste", "delete", "select", "drag", "scroll", "touch", "gesture", "pinch", "rotate", "swipe", "canvas", "draw", "screenshot", "screen recording", "record video", "diagnostics", "virtual input", "agent", "capability", "page", "app", "create", "打开", "进入", "页面", "点击", "双击", "右键", "长按", "按钮", "表单", "弹窗", "输入", "复制", "粘贴", "删除", "选中", "拖拽", "滚动", "触控", "手势", "捏合", "旋转", "滑动", "画板", "绘制", "截图", "录屏", "诊断", "虚拟输入", "创建", "操作"] }
            ];
        }

        private static async System.Threading.Tasks.ValueTask<global::BrinoRex.AI.Abstractions.BrinoRexToolResult> Invoke_Action_get_agent_operating_context(object owner, System.Collections.Generic.IReadOnlyDictionary<string, object?> args, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var target = (global::BrinoRex.Blazor.Presentation.Agent.AgentOperatingContextCapabilities)owner;
                var task = GeneratedCapabilitySupport.CoerceArgument<string>(args, "task", null);
                var rootSelector = GeneratedCapabilitySupport.CoerceArgument<string>(args, "rootSelector", null);
                var targetRoute = GeneratedCapabilitySupport.CoerceArgument<string>(args, "targetRoute", null);
                var includeInteractionMap = GeneratedCapabilitySupport.CoerceArgument<bool>(args, "includeInteractionMap", true);
                var includeCapabilities = GeneratedCapabilitySupport.CoerceArgument<bool>(args, "includeCapabilities", false);
                var includeLiveObjects = GeneratedCapabilitySupport.CoerceArgument<bool>(args, "includeLiveObjects", false);
                var includeControls = GeneratedCapabilitySupport.CoerceArgument<bool>(args, "includeControls", false);
                var maxControls = GeneratedCapabilitySupport.CoerceArgument<int>(args, "maxControls", 32);
                var maxCapabilities = GeneratedCapabilitySupport.CoerceArgument<int>(args, "maxCapabilities", 24);
                return await GeneratedCapabilitySupport.CompleteAsync("get-agent-operating-context", target.GetAgentOperatingContextAsync(task, rootSelector, targetRoute, includeInteractionMap, includeCapabilities, includeLiveObjects, includeControls, maxControls, maxCapabilities, cancellationToken)).ConfigureAwait(false);
            }
            catch (System.Exception exception)
            {
                return GeneratedCapabilitySupport.Failure("get-agent-operating-context", exception);
            }
        }
    }
}
