/*
 * Turns raw tool output into the operable-graph view shown to the model, so that low-level
 * virtual-input tool names and the assistant's own controls stay out of sight. Interaction facts
 * are fetched through inner JSON tool calls, and normalized results become JSON objects with
 * status fields. Context data is rewritten into a fresh tree with tool references renamed, self
 * controls filtered out, and a mode marker added. Nodes are gathered from interaction arrays into
 * flat records with a built nodeId, and can later be compacted into smaller list entries with
 * whitelisted metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface : IBrinoRexToolRegistry, IBrinoRexToolExecutor, IPrimitiveDiagnosticsTaskOutcomeSource
    {
        /// <summary>
        /// Returns the first tool result that succeeds: the interaction-map query, or else the
        /// operating-context tool. The second result comes back as-is even if it also failed.
        /// </summary>
        private async ValueTask<InnerJsonToolResult> ExecuteInteractionFactsToolAsync(
            int maxControls,
            string query,
            CancellationToken cancellationToken)
        {
            // Both calls clamp maxControls to 1..500, so 0 becomes 1 and 1000 becomes 500. The
            // blank-normalized query goes in as "query" here and as "task" in the fallback call.
            var queryMapResult = await ExecuteInnerJsonToolAsync(
                    new BrinoRexToolCall("operable-graph", "internal"),
                    GetVirtualInputInteractionMapName,
                    new JsonObject
                    {
                        ["query"] = NormalizeBlank(query),
                        ["includeStaticPages"] = true,
                        ["maxControls"] = Math.Clamp(maxControls, 1, 500)
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            if (queryMapResult.Succeeded)
            {
                return queryMapResult;
            }

            // Fallback call that asks for the interaction map and controls inside the broader
            // operating context.
            return await ExecuteInnerJsonToolAsync(
                    new BrinoRexToolCall("operable-graph", "internal"),
                    "get-agent-operating-context",
                    new JsonObject
                    {
                        ["task"] = NormalizeBlank(query),
                        ["includeInteractionMap"] = true,
                        ["includeControls"] = true,
                        ["maxControls"] = Math.Clamp(maxControls, 1, 500)
                    },
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Builds an object payload whatever shape Data has. For example, Data = 42 gives
        /// {"value":42} before the status fields are added. The source object is cloned rather than
        /// reused, because a JsonNode can have only one parent.
        /// </summary>
        private static JsonObject NormalizeToolResultPayload(BrinoRexToolResult result)
        {
            // When Data is null, the Summary text is parsed as a JSON object if possible.
            // Otherwise the payload starts empty.
            var payload = result.Data switch
            {
                JsonObject node => CloneJsonObject(node),
                JsonArray array => new JsonObject { ["items"] = array.DeepClone() },
                null => TryParseJsonObject(result.Summary) ?? [],
                var node => new JsonObject { ["value"] = node.DeepClone() }
            };

            // The succeeded flag is always passed to SetIfMissing. Summary, error and errorCode
            // are passed only when they are non-blank.
            SetIfMissing(payload, "succeeded", JsonValue.Create(result.Succeeded));
            if (!string.IsNullOrWhiteSpace(result.Summary))
            {
                // Summary and error are truncated to 600 characters. The error code is passed
                // whole.
                SetIfMissing(payload, "summary", Truncate(result.Summary, 600));
            }

            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                SetIfMissing(payload, "error", Truncate(result.Error, 600));
            }

            if (!string.IsNullOrWhiteSpace(result.ErrorCode))
            {
                SetIfMissing(payload, "errorCode", result.ErrorCode);
            }

            return payload;
        }

        /// <summary>
        /// Returns a rewritten copy rather than changing the input. Arrays, scalars and null only
        /// get the text replacement; only an object root also gets the filtering and the mode
        /// marker.
        /// </summary>
        private static JsonNode? SanitizePrimitiveContextData(JsonNode? data)
        {
            var sanitized = ReplaceLowLevelToolReferences(data);
            if (sanitized is not JsonObject payload)
            {
                return sanitized;
            }

            // The marker and the filtering go into the nested "result" object when there is one,
            // or else into the root. The root payload is what gets returned either way.
            var result = GetObject(payload, "result") ?? payload;
            RemoveAssistantSelfControls(result);
            // Advertises the operable graph tool names and sets rawVirtualInputVisibleToModel to
            // false. Any existing "primitiveDiagnosticsMode" key is overwritten.
            result["primitiveDiagnosticsMode"] = new JsonObject
            {
                ["rule"] = "Use operable graph tools for visible UI work; low-level virtual-input tools are internal implementation details in this surface.",
                ["browse"] = BrowseOperableScopeName,
                ["query"] = QueryOperableGraphName,
                ["execute"] = ExecuteOperableActionName,
                ["pathCache"] = GetOperablePathCacheName,
                ["rawVirtualInputVisibleToModel"] = false
            };

            return payload;
        }

        /// <summary>
        /// Filters the "interaction" object when present, or else the result itself. It covers
        /// top-level controls and navigation, and the fields and actions inside every dialog and
        /// form.
        /// </summary>
        private static void RemoveAssistantSelfControls(JsonObject result)
        {
            var interaction = GetObject(result, "interaction") ?? result;
            FilterArray(interaction, "controls", node => !IsAssistantSelfNode(node));
            FilterArray(interaction, "navigation", node => !IsAssistantSelfNode(node));
            // Non-object entries in the dialogs and forms arrays are skipped. A missing array
            // yields an empty loop.
            foreach (var dialog in GetArray(interaction, "dialogs")?.OfType<JsonObject>() ?? [])
            {
                FilterArray(dialog, "fields", node => !IsAssistantSelfNode(node));
                FilterArray(dialog, "actions", node => !IsAssistantSelfNode(node));
            }

            foreach (var form in GetArray(interaction, "forms")?.OfType<JsonObject>() ?? [])
            {
                FilterArray(form, "fields", node => !IsAssistantSelfNode(node));
                FilterArray(form, "actions", node => !IsAssistantSelfNode(node));
            }
        }

        /// <summary>
        /// Replaces the array with a new one of cloned kept entries. Entries that are not JSON
        /// objects are dropped no matter what the predicate says, and a missing key leaves the
        /// owner untouched.
        /// </summary>
        private static void FilterArray(JsonObject owner, string key, Func<JsonObject, bool> predicate)
        {
            var array = GetArray(owner, key);
            if (array is null)
            {
                return;
            }

            var filtered = new JsonArray(array.OfType<JsonObject>()
                .Where(predicate)
                .Select(CloneJsonNode)
                .ToArray());
            owner[key] = filtered;
        }

        /// <summary>
        /// Copies the whole tree recursively. Property keys are kept and only string values are
        /// rewritten, so the result shares no nodes with the input.
        /// </summary>
        private static JsonNode? ReplaceLowLevelToolReferences(JsonNode? node)
        {
            switch (node)
            {
                case JsonObject objectNode:
                    // Null property values pass through the null case and stay null in the copy.
                    return new JsonObject(objectNode
                        .Select(property => KeyValuePair.Create(
                            property.Key,
                            ReplaceLowLevelToolReferences(property.Value!)))
                        .ToArray());
                case JsonArray array:
                    return new JsonArray(array
                        .Select(ReplaceLowLevelToolReferences)
                        .ToArray());
                // Only values readable as strings are rewritten. Numbers, booleans and other
                // values fall to the deep clone below.
                case JsonValue value when value.TryGetValue<string>(out var text):
                    return JsonValue.Create(ReplaceLowLevelToolReferenceText(text));
                case null:
                    return null;
                default:
                    return node.DeepClone();
            }
        }

        /// <summary>
        /// The replacements are case-insensitive and run in order.
        /// "execute-virtual-input-action/sequence" must come before "execute-virtual-input-action";
        /// otherwise the shorter name would match first and leave a stray "/sequence" after the new
        /// name.
        /// </summary>
        private static string ReplaceLowLevelToolReferenceText(string text)
            => text
                .Replace(
                    "execute-virtual-input-action/sequence",
                    ExecuteOperableActionName,
                    StringComparison.OrdinalIgnoreCase)
                .Replace(
                    "execute-virtual-input-sequence",
                    ExecuteOperableActionName,
                    StringComparison.OrdinalIgnoreCase)
                .Replace(
                    "execute-virtual-input-action",
                    ExecuteOperableActionName,
                    StringComparison.OrdinalIgnoreCase)
                .Replace(
                    "list-virtual-input-targets",
                    "browse-operable-scope/query-operable-graph",
                    StringComparison.OrdinalIgnoreCase)
                .Replace(
                    GetVirtualInputInteractionMapName,
                    GetOperableOutlineName,
                    StringComparison.OrdinalIgnoreCase)
                .Replace(
                    "Use virtual input for visible UI work: clicking, text selection, copy/paste, forms, scrolling, dragging, canvas drawing, and touch gestures.",
                    "Use execute-operable-action for visible UI work after selecting a nodeId returned by get-operable-outline, browse-operable-scope, or query-operable-graph.",
                    StringComparison.OrdinalIgnoreCase)
                .Replace(
                    "Use objectId targets from interaction.controls/forms/dialogs when possible; otherwise use returned selectors exactly.",
                    "Use only opaque nodeId values returned by operable graph tools; objectId and selector fields are execution details, not model-call node ids.",
                    StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// With no "result" object, returns a clone of the whole payload. Otherwise keeps only
        /// scope, metrics, capabilities and liveObjects from the result.
        /// </summary>
        private static JsonObject CompactContextPayload(JsonObject payload)
        {
            var result = GetObject(payload, "result");
            if (result is null)
            {
                return CloneJsonObject(payload);
            }

            return new JsonObject
            {
                ["scope"] = CloneJsonNode(GetObject(result, "scope")),
                ["metrics"] = CloneJsonNode(GetObject(result, "metrics")),
                ["capabilities"] = CloneJsonNode(GetNode(result, "capabilities")),
                ["liveObjects"] = CloneJsonNode(GetNode(result, "liveObjects"))
            };
        }

        /// <summary>
        /// Leaves out sourcePath, selector, x, y and containerId, which AddNode records. Every
        /// entry is marked candidateRetrievalOnly = true.
        /// </summary>
        private static JsonObject CompactNodeForList(JsonObject node)
        {
            var compact = new JsonObject
            {
                ["nodeId"] = ReadString(node, "nodeId"),
                ["sourceKind"] = ReadString(node, "sourceKind"),
                ["scope"] = ReadString(node, "scope"),
                ["objectId"] = ReadString(node, "objectId"),
                ["targetKind"] = ReadString(node, "targetKind"),
                ["role"] = ReadString(node, "role"),
                ["kind"] = ReadString(node, "kind"),
                ["intent"] = ReadString(node, "intent"),
                ["name"] = ReadString(node, "name"),
                ["text"] = ReadString(node, "text"),
                ["visible"] = ReadBool(node, "visible"),
                ["disabled"] = ReadBool(node, "disabled"),
                ["current"] = ReadBool(node, "current"),
                ["actions"] = CloneJsonNode(GetNode(node, "actions")),
                ["revealsActions"] = CloneJsonNode(GetNode(node, "revealsActions")),
                ["route"] = ReadString(node, "route"),
                ["rect"] = CloneJsonNode(GetNode(node, "rect")),
                ["candidateRetrievalOnly"] = true
            };

            // Related actions are compacted by this same method, so their own relatedActions are
            // compacted recursively too.
            var relatedActions = GetArray(node, "relatedActions");
            if (relatedActions is not null)
            {
                compact["relatedActions"] = new JsonArray(relatedActions
                    .OfType<JsonObject>()
                    .Select(CompactNodeForList)
                    .Cast<JsonNode?>()
                    .ToArray());
            }

            var dependencies = GetArray(node, "stateDependencies");
            if (dependencies is not null)
            {
                compact["stateDependencies"] = dependencies.DeepClone();
            }

            // Guidance is kept only when non-blank, cut to 240 characters.
            var guidance = ReadString(node, "guidance");
            if (!string.IsNullOrWhiteSpace(guidance))
            {
                compact["guidance"] = Truncate(guidance, 240);
            }

            // Metadata is attached only when at least one whitelisted key has a non-blank value.
            var metadata = CompactNodeMetadata(GetObject(node, "metadata"));
            if (metadata is not null)
            {
                compact["metadata"] = metadata;
            }

            var matchScore = GetNode(node, "matchScore");
            if (matchScore is not null)
            {
                compact["matchScore"] = matchScore.DeepClone();
            }

            var matchEvidence = GetNode(node, "matchEvidence");
            if (matchEvidence is not null)
            {
                compact["matchEvidence"] = matchEvidence.DeepClone();
            }

            var softFilterFallback = GetNode(node, "softFilterFallback");
            if (softFilterFallback is not null)
            {
                compact["softFilterFallback"] = softFilterFallback.DeepClone();
            }

            return compact;
        }

        /// <summary>
        /// Copies only the listed string keys and drops everything else. Returns null when nothing
        /// was copied, so the caller adds no "metadata" property.
        /// </summary>
        private static JsonObject? CompactNodeMetadata(JsonObject? metadata)
        {
            if (metadata is null)
            {
                return null;
            }

            var compact = new JsonObject();
            AddMetadataString(compact, metadata, "agentLabel");
            AddMetadataString(compact, metadata, "agentPurpose");
            AddMetadataString(compact, metadata, "agentAction");
            AddMetadataString(compact, metadata, "controlKind");
            AddMetadataString(compact, metadata, "desktopTargetKind");
            AddMetadataString(compact, metadata, "desktopDragRole");
            AddMetadataString(compact, metadata, "refreshQueryHint");
            AddMetadataString(compact, metadata, "widgetAction");
            AddMetadataString(compact, metadata, "widgetOwnerId");
            AddMetadataString(compact, metadata, "widgetSizeSpan");
            AddMetadataString(compact, metadata, "widgetEditMode");
            AddMetadataString(compact, metadata, "widgetCloseAvailable");
            AddMetadataString(compact, metadata, "widgetCanClose");
            AddMetadataString(compact, metadata, "memberName");
            AddMetadataString(compact, metadata, "memberKind");
            // The member description gets 180 characters; every other key gets the default of 96.
            AddMetadataString(compact, metadata, "memberDescription", 180);
            AddMetadataString(compact, metadata, "objectName");
            AddMetadataString(compact, metadata, "objectDisplayName");
            AddMetadataString(compact, metadata, "objectRoute");
            AddMetadataString(compact, metadata, "domain");
            return compact.Count == 0 ? null : compact;
        }

        /// <summary>
        /// Blank or missing values are skipped rather than written as empty strings.
        /// </summary>
        private static void AddMetadataString(JsonObject compact, JsonObject metadata, string key, int maxLength = 96)
        {
            var value = ReadString(metadata, key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                compact[key] = Truncate(value, maxLength);
            }
        }

        /// <summary>
        /// Adds one flat graph node built from a source entry, unless the entry belongs to the
        /// assistant itself. The full source metadata is copied here, and whitelisting happens only
        /// later in CompactNodeForList.
        /// </summary>
        private void AddNode(
            List<JsonObject> nodes,
            JsonObject source,
            string sourceKind,
            string? scope,
            string sourcePath)
        {
            var route = ReadString(source, "route");
            var objectId = ReadString(source, "objectId");
            var selector = ReadString(source, "selector");
            // The name is read from the keys name, displayName and title.
            var name = ReadString(source, "name", "displayName", "title");
            var text = ReadString(source, "text");
            var role = ReadString(source, "role");
            var kind = ReadString(source, "kind");
            var intent = ReadString(source, "intent");
            // A scope on the entry itself takes precedence over the scope passed in by the caller.
            var resolvedScope = ReadString(source, "scope") ?? scope;
            // The self check uses the resolved scope, so an entry's own scope can decide whether
            // it is excluded.
            if (IsAssistantSelfNode(source, resolvedScope))
            {
                return;
            }

            var actions = ReadActions(source, route, role, kind, sourceKind);
            // The id is built from the full name and text. The stored name and text fields are
            // truncated to 96 characters, so two nodes with the same shown text can still have
            // different ids.
            var nodeId = BuildNodeId(sourceKind, route, objectId, selector, name, text);
            nodes.Add(new JsonObject
            {
                ["nodeId"] = nodeId,
                ["sourceKind"] = sourceKind,
                ["scope"] = resolvedScope,
                ["sourcePath"] = sourcePath,
                ["objectId"] = objectId,
                ["selector"] = selector,
                ["targetKind"] = ReadString(source, "targetKind"),
                ["x"] = CloneJsonNode(GetNode(source, "x")),
                ["y"] = CloneJsonNode(GetNode(source, "y")),
                ["route"] = route,
                ["role"] = role,
                ["kind"] = kind,
                ["intent"] = intent,
                ["name"] = Truncate(name, 96),
                ["text"] = Truncate(text, 96),
                ["visible"] = ReadBool(source, "visible"),
                ["disabled"] = ReadBool(source, "disabled"),
                ["current"] = ReadBool(source, "current"),
                ["actions"] = actions,
                ["containerId"] = ReadString(source, "containerId"),
                ["rect"] = CloneJsonNode(GetNode(source, "rect")),
                ["metadata"] = CloneJsonNode(GetNode(source, "metadata")),
                ["candidateRetrievalOnly"] = true
            });
        }

        /// <summary>
        /// Does nothing for a missing array. Every object entry goes through AddNode with the same
        /// sourceKind, scope and sourcePath.
        /// </summary>
        private void AddNodesFromArray(
            List<JsonObject> nodes,
            JsonArray? array,
            string sourceKind,
            string? scope,
            string sourcePath)
        {
            if (array is null)
            {
                return;
            }

            // Entries that are not JSON objects are skipped silently.
            foreach (var item in array.OfType<JsonObject>())
            {
                AddNode(nodes, item, sourceKind, scope, sourcePath);
            }
        }
    }
}
