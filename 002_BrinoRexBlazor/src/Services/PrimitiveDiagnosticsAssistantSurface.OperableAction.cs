/*
 * Carries out one assistant-requested action on a diagnostics node identified by nodeId. The node
 * is resolved from cached facts or rebound from refreshed ones, then sent down one of three paths:
 * route nodes go through the navigate-to-page tool, live-object member nodes go to
 * ExecuteLiveObjectMemberAsync behind a mutation gate, and all other nodes become a virtual-input
 * operation sent to execute-virtual-input-action. Bad arguments, unknown nodes and unadvertised
 * actions come back as recoverable failures with recovery hints instead of exceptions. Navigation
 * and virtual input are timed, optionally verified by a refresh, and combined by
 * BuildExecutionResult.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime;
using System.Diagnostics;
using BrinoRex.Core;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface
        : IBrinoRexToolRegistry, IBrinoRexToolExecutor, IPrimitiveDiagnosticsTaskOutcomeSource
    {
        /// <summary>
        /// Reads the call arguments nodeId, action, toNodeId, text, key and visual. Each rejection
        /// returns early, so a later step can rely on every check above it having passed.
        /// </summary>
        private async ValueTask<BrinoRexToolResult> ExecuteOperableActionAsync(
            BrinoRexToolCall call,
            CancellationToken cancellationToken)
        {
            var requestedNodeId = NormalizeBlank(StringArgument(call.Arguments, "nodeId"));
            var requestedAction = NormalizeAction(StringArgument(call.Arguments, "action"));
            // Both required arguments are checked before any node lookup, so a missing argument
            // never triggers a facts refresh.
            if (requestedNodeId is null)
            {
                return InvalidArguments(call, "nodeId is required.");
            }

            if (requestedAction is null)
            {
                return InvalidArguments(call, "action is required.");
            }

            // Neighbor data is asked for only when the action is an open action or a direct
            // pointer action; it is passed through to the resolver.
            var includeNeighbors = IsOpenAction(requestedAction) || IsDirectPointerAction(requestedAction);
            var resolution = await ResolveOperableNodeAsync(requestedNodeId, cancellationToken, includeNeighbors).ConfigureAwait(false);
            // A null resolution means the id was neither cached nor recoverable from refreshed
            // facts, so the caller is told to pick a current nodeId.
            if (resolution is null)
            {
                return RecoverableExecutionFailure(
                    call,
                    "Operable node is stale or unknown.",
                    $"Node '{requestedNodeId}' is not cached and could not be rebound from refreshed diagnostics facts.",
                    new JsonObject
                    {
                        ["nodeId"] = requestedNodeId,
                        ["recovery"] = "Refresh get-operable-outline, browse-operable-scope, or query-operable-graph and choose a current nodeId.",
                    });
            }

            var node = resolution.Node;
            var route = ReadString(node, "route");
            var sourceKind = ReadString(node, "sourceKind");
            // This branch runs before the advertised-actions check further down. A node with a
            // route and sourceKind "route" therefore navigates for any requested action, and any
            // node with a route navigates for an open action.
            if (route is not null && (IsOpenAction(requestedAction) || string.Equals(sourceKind, "route", StringComparison.OrdinalIgnoreCase)))
            {
                // Only the inner tool call is timed here. Verification time is added to give
                // totalMs, and AddNodeResolutionTiming adds the resolution timing.
                var executionStarted = Stopwatch.GetTimestamp();
                var execution = await ExecuteInnerJsonToolAsync(
                    call,
                    "navigate-to-page",
                    new JsonObject
                    {
                        ["page"] = route,
                    },
                    cancellationToken).ConfigureAwait(false);
                var navigationExecutionMs = RoundMs(ElapsedMilliseconds(executionStarted));
                var navigationVerification = await MaybeRefreshAfterExecutionAsync(
                    call,
                    ShouldVerifyAfterExecution(call),
                    cancellationToken).ConfigureAwait(false);
                return BuildExecutionResult(
                    call,
                    node,
                    requestedAction,
                    execution,
                    navigationVerification,
                    AddNodeResolutionTiming(resolution, new JsonObject
                    {
                        ["executionKind"] = "navigation",
                        ["executionMs"] = navigationExecutionMs,
                        ["verificationMs"] = navigationVerification.DurationMs,
                        ["totalMs"] = RoundMs(navigationExecutionMs + navigationVerification.DurationMs),
                    }));
            }

            // Live-object member nodes accept actions they do not list. If the action equals the
            // metadata memberName, it becomes "read" for a memberKind of "state" and "invoke"
            // otherwise. For example, memberName "Save" with memberKind "action" and action "save"
            // becomes "invoke".
            string? invokeActionName = null;
            if (IsLiveObjectMemberNode(node) && !HasArrayValue(node, "actions", requestedAction))
            {
                var metadata = GetObject(node, "metadata");
                var memberName = metadata is null ? null : ReadString(metadata, "memberName");
                if (metadata is not null
                    && !string.IsNullOrWhiteSpace(memberName)
                    && string.Equals(memberName, requestedAction, StringComparison.OrdinalIgnoreCase))
                {
                    var memberKind = ReadString(metadata, "memberKind");
                    requestedAction = string.Equals(memberKind, "state", StringComparison.OrdinalIgnoreCase)
                        ? "read"
                        : "invoke";
                }
                else if (!string.IsNullOrWhiteSpace(requestedAction)
                    && !IsDirectPointerAction(requestedAction)
                    && !IsOpenAction(requestedAction))
                {
                    invokeActionName = requestedAction;
                    requestedAction = "invoke";
                }
            }

            // This check runs after the remapping, so a remapped "read" or "invoke" must itself be
            // in the node's actions array or the call is rejected.
            if (!HasArrayValue(node, "actions", requestedAction))
            {
                return RecoverableExecutionFailure(
                    call,
                    "Operable action was rejected before execution.",
                    $"Node '{requestedNodeId}' does not advertise action '{requestedAction}'. Refresh candidates and choose one of the node actions.",
                    new JsonObject
                    {
                        ["node"] = node.DeepClone(),
                        ["rejectedAction"] = requestedAction,
                        ["availableActions"] = CloneJsonNode(GetNode(node, "actions")),
                        ["needed"] = "Use an action listed on the selected node, select a more specific child control, or choose a live-object action/state node when the operation is modeled by the page PresentationModel.",
                        ["recovery"] = RejectedActionRecovery(node, requestedAction),
                    });
            }

            // A toNodeId is rejected for any action other than drag rather than ignored silently.
            if (!string.Equals(requestedAction, "drag", StringComparison.OrdinalIgnoreCase)
                && NormalizeBlank(StringArgument(call.Arguments, "toNodeId")) is not null)
            {
                return RecoverableExecutionFailure(
                    call,
                    "Operable action arguments were rejected before execution.",
                    "toNodeId is only meaningful for action='drag'.",
                    new JsonObject
                    {
                        ["node"] = node.DeepClone(),
                        ["rejectedAction"] = requestedAction,
                        ["toNodeId"] = NormalizeBlank(StringArgument(call.Arguments, "toNodeId")),
                        ["needed"] = "For drag/drop, call execute-operable-action on the draggable source node with action='drag' and toNodeId set to a compatible destination node. For click/pointer/touch, omit toNodeId.",
                    });
            }

            // Live-object member nodes never reach the virtual-input path. Unless
            // allowLiveObjectMutations is set, the node must pass CanExecuteLiveObjectNode or the
            // call is blocked.
            if (IsLiveObjectMemberNode(node))
            {
                if (!allowLiveObjectMutations && !CanExecuteLiveObjectNode(node))
                {
                    return BlockedMutatingLiveObjectNode(call, node, requestedAction);
                }

                return await ExecuteLiveObjectMemberAsync(
                    call,
                    node,
                    requestedAction,
                    cancellationToken,
                    invokeActionName).ConfigureAwait(false);
            }

            // Pointer actions on structural containers are refused unless
            // CanExecuteStructuralPointerAction allows that particular node and action.
            if (IsStructuralContainer(node) && IsDirectPointerAction(requestedAction) && !CanExecuteStructuralPointerAction(node, requestedAction))
            {
                return RecoverableExecutionFailure(
                    call,
                    "Structural container action was rejected before execution.",
                    $"Node '{requestedNodeId}' is a structural container, not a direct UI control.",
                    new JsonObject
                    {
                        ["node"] = node.DeepClone(),
                        ["rejectedAction"] = requestedAction,
                        ["needed"] = "Browse or query within the container and select an explicit child control, route, or live-object action/state node.",
                    });
            }

            var target = BuildVirtualInputTarget(node);
            // Unlike the earlier rejections, a missing target is reported as a plain failure with
            // ErrorCode "ExecutionFailed" and no recovery hint.
            if (target is null)
            {
                return new BrinoRexToolResult(call.Id, call.ToolName, Succeeded: false)
                {
                    Error = $"Node '{requestedNodeId}' has no executable route, objectId, or selector.",
                    ErrorCode = "ExecutionFailed",
                    Data = new JsonObject
                    {
                        ["succeeded"] = false,
                        ["node"] = node.DeepClone(),
                        ["needed"] = "route, objectId, selector, or live-object action/state metadata",
                    },
                };
            }

            // The visual flag defaults to true when the argument is absent. The same default is
            // repeated in the tool arguments below.
            var operation = new JsonObject
            {
                ["type"] = requestedAction,
                ["target"] = target,
                ["visual"] = BoolArgument(call.Arguments, "visual") ?? true,
                ["operation"] = new JsonObject
                {
                    ["source"] = "ai-primitive",
                    ["promptSummary"] = $"Intermediate primitive diagnostics action '{requestedAction}'.",
                },
            };

            // Drag uses "from" and "to" in place of "target", so the target is moved under "from".
            if (string.Equals(requestedAction, "drag", StringComparison.OrdinalIgnoreCase))
            {
                operation["from"] = target.DeepClone();
                operation.Remove("target");
                var dragDestination = await BuildDragDestinationTargetAsync(call, node, cancellationToken).ConfigureAwait(false);
                // A failure from building the destination is returned unchanged.
                if (dragDestination.Failure is not null)
                {
                    return dragDestination.Failure;
                }

                // If no toNodeId was given, the drag proceeds with only "from" set.
                if (dragDestination.Target is not null)
                {
                    operation["to"] = dragDestination.Target;
                }
                else if (NormalizeBlank(StringArgument(call.Arguments, "toNodeId")) is not null)
                {
                    return RecoverableDragDestinationFailure(
                        call,
                        node,
                        destinationNode: null,
                        "Drag destination was not found in current diagnostics facts.",
                        "The requested toNodeId is not cached and could not be rebound from refreshed diagnostics facts.");
                }
            }

            var text = StringArgument(call.Arguments, "text");
            var key = StringArgument(call.Arguments, "key");
            // Text is checked with IsNullOrEmpty, so whitespace-only text such as " " is still
            // sent. Key is checked with IsNullOrWhiteSpace, so a blank key is dropped.
            if (!string.IsNullOrEmpty(text))
            {
                operation["text"] = text;
            }

            if (!string.IsNullOrWhiteSpace(key))
            {
                operation["key"] = key;
            }

            var virtualInputExecutionStarted = Stopwatch.GetTimestamp();
            // The operation is sent as a compact JSON string inside the "json" argument, not as a
            // nested object.
            var beforeTargetNotFoundRecovery = await ExecuteInnerJsonToolAsync(
                call,
                "execute-virtual-input-action",
                new JsonObject
                {
                    ["json"] = operation.ToJsonString(CompactJsonOptions),
                    ["visual"] = BoolArgument(call.Arguments, "visual") ?? true,
                },
                cancellationToken).ConfigureAwait(false);
            JsonObject? rebind = null;
            // A failed non-drag action whose error is a target-not-found gets at most one retry.
            // Drag is excluded because the retry only rewrites "target", and drag operations carry
            // "from" and "to" instead.
            if (!beforeTargetNotFoundRecovery.Succeeded
                && !string.Equals(requestedAction, "drag", StringComparison.OrdinalIgnoreCase)
                && IsTargetNotFoundExecutionFailure(beforeTargetNotFoundRecovery))
            {
                var rebindStarted = Stopwatch.GetTimestamp();
                // Resolution is forced to prefer fresh facts. A fresh node that no longer
                // advertises the action is discarded, and the first failure then stands.
                var freshResolution = await ResolveOperableNodeAsync(requestedNodeId, cancellationToken, preferFresh: true).ConfigureAwait(false);
                if (freshResolution is not null
                    && !HasArrayValue(freshResolution.Node, "actions", requestedAction))
                {
                    freshResolution = null;
                }

                if (freshResolution is not null
                    && BuildVirtualInputTarget(freshResolution.Node) is { } freshTarget)
                {
                    // The first error is kept so the final result can report both attempts.
                    var firstError = beforeTargetNotFoundRecovery.Error;
                    // Node and resolution are swapped, so the result and the resolution timing
                    // describe the rebound node and not the stale one.
                    node = freshResolution.Node;
                    resolution = freshResolution;
                    // Only the target changes; type, text, key, visual and any drag fields carry
                    // over to the retry unchanged.
                    operation["target"] = freshTarget;
                    beforeTargetNotFoundRecovery = await ExecuteInnerJsonToolAsync(
                        call,
                        "execute-virtual-input-action",
                        new JsonObject
                        {
                            ["json"] = operation.ToJsonString(CompactJsonOptions),
                            ["visual"] = BoolArgument(call.Arguments, "visual") ?? true,
                        },
                        cancellationToken).ConfigureAwait(false);
                    // Retry details are recorded only when the retry actually ran. Otherwise
                    // internalRetry stays null.
                    rebind = new JsonObject
                    {
                        ["attempted"] = true,
                        ["rebindKind"] = freshResolution.RebindKind,
                        ["rebindMs"] = RoundMs(ElapsedMilliseconds(rebindStarted)),
                        ["firstError"] = firstError,
                    };
                }
            }

            // Execution time covers the first attempt, the rebind and any retry, because the
            // timestamp was taken before the first call.
            var executionMs = RoundMs(ElapsedMilliseconds(virtualInputExecutionStarted));
            var verification = await MaybeRefreshAfterExecutionAsync(
                call,
                ShouldVerifyAfterExecution(call),
                cancellationToken).ConfigureAwait(false);
            // The result reports the outcome of the last attempt.
            return BuildExecutionResult(
                call,
                node,
                requestedAction,
                beforeTargetNotFoundRecovery,
                verification,
                AddNodeResolutionTiming(resolution, new JsonObject
                {
                    ["executionKind"] = "virtual-input",
                    ["executionMs"] = executionMs,
                    ["verificationMs"] = verification.DurationMs,
                    ["totalMs"] = RoundMs(executionMs + verification.DurationMs),
                }),
                internalRetry: rebind);
        }
    }
}
