/*
 * Adds navigation hints to a flat list of UI candidate nodes and adds live agent objects as more
 * candidates. AttachRelatedControlActions first marks "more" menu actions with the actions they
 * reveal. It then groups widget action nodes by the widget that owns them and attaches a compact
 * copy of those actions to each widget subject node. Widgets whose close is blocked by edit mode
 * get a state dependency that points at edit-mode toggle nodes. AddNodesFromAgentObjects appends
 * one node per agent object and one per exposed member, ordered by route affinity and capped in
 * count.
 */
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface : IBrinoRexToolRegistry, IBrinoRexToolExecutor, IPrimitiveDiagnosticsTaskOutcomeSource
    {
        /// <summary>
        /// Changes the given node objects in place and never adds to or removes from the list. The
        /// steps run in a fixed order: reveal hints, then grouping by owner, then enrichment of
        /// subject nodes.
        /// </summary>
        private static void AttachRelatedControlActions(List<JsonObject> nodes)
        {
            // Keeps at most four edit-mode toggles, sorted by InspectionPriority and then by name
            // or text. Every widget that needs edit mode is offered this same short list.
            var editModeToggleNodes = nodes
                    .Where(IsDesktopEditModeToggleNode)
                    .OrderByDescending(InspectionPriority)
                    .ThenBy(node => ReadString(node, "name") ?? ReadString(node, "text") ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .Take(4)
                    .ToArray();
            // This is a deferred query, so both the loop below and the grouping run the filter
            // again. The filter reads only metadata and widgetAction, and reveal hints change
            // neither, so both passes see the same nodes.
            var actionNodes = nodes
                .Where(IsRelatedWidgetActionNode);
            // Hints must be attached before grouping. CompactWidgetRelatedActionNode copies
            // revealsActions, so a "more" entry in relatedActions only shows what it reveals if
            // this step ran first.
            foreach (var actionNode in actionNodes)
            {
                AttachWidgetMenuRevealHints(actionNode);
            }

            // Owner ids are matched case-insensitively, so "W1" and "w1" fall into one bucket.
            // Each bucket keeps the action nodes in their original list order until they are
            // sorted per subject below.
            var actionsByOwner = actionNodes
                .Select(node => new { OwnerId = RelatedWidgetOwnerId(node), Node = node })
                .Where(item => !string.IsNullOrWhiteSpace(item.OwnerId))
                .GroupBy(item => item.OwnerId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key!,
                    group => group.Select(item => item.Node).ToList(),
                    StringComparer.OrdinalIgnoreCase);

            // Takes widget subjects and also any node whose close is blocked by edit mode, even if
            // that node is not a widget subject.
            foreach (var node in nodes.Where(node => IsWidgetSubjectNode(node) || WidgetCloseRequiresEditMode(node)))
            {
                var ownerId = WidgetId(node);
                // A node without a widgetId has no owner bucket. It is kept only when it can still
                // receive an edit-mode state dependency.
                if (ownerId == null && !WidgetCloseRequiresEditMode(node))
                {
                    continue;
                }

                var nodeId = ReadNodeId(node);
                // With a null owner or no bucket, the node gets an empty candidate list and can
                // only gain stateDependencies.
                var candidateActions = ownerId != null && actionsByOwner.TryGetValue(ownerId, out var actions)
                    ? actions
                    : [];
                // The subject itself is excluded by nodeId. Ordering is InspectionPriority
                // descending, then widgetAction, then name or text.
                var relatedActions = candidateActions
                    .Where(candidate => !string.Equals(ReadNodeId(candidate), nodeId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(InspectionPriority)
                    .ThenBy(WidgetAction, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(candidate => ReadString(candidate, "name") ?? ReadString(candidate, "text") ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .Select(CompactWidgetRelatedActionNode)
                    .Cast<JsonNode>()
                    .ToArray();
                // Both keys are written only when there is at least one related action. Otherwise
                // the node keeps whatever relatedActions it already had.
                if (relatedActions.Length > 0)
                {
                    node["relatedActions"] = new JsonArray(relatedActions);
                    node["relatedActionCount"] = relatedActions.Length;
                }

                var hasStateDependencies = AttachWidgetStateDependencies(node, editModeToggleNodes);
                // Guidance is set only if something was attached. This replaces any menu guidance
                // written earlier when one node is both a "more" action and a subject.
                if (relatedActions.Length > 0 || hasStateDependencies)
                {
                    node["guidance"] = WidgetSubjectGuidance(node);
                }
            }
        }

        /// <summary>
        /// Returns true only when a stateDependencies entry was written. For example, a node that
        /// is the only edit-mode toggle and also needs edit mode filters itself out, leaves
        /// enableActions empty and returns false.
        /// </summary>
        private static bool AttachWidgetStateDependencies(JsonObject node, IReadOnlyList<JsonObject> editModeToggleNodes)
        {
            if (!WidgetCloseRequiresEditMode(node) || editModeToggleNodes.Count == 0)
            {
                return false;
            }

            var nodeId = ReadNodeId(node);
            var enableActions = editModeToggleNodes
                .Where(candidate => !string.Equals(ReadNodeId(candidate), nodeId, StringComparison.OrdinalIgnoreCase))
                .Select(CompactStateDependencyActionNode)
                .Cast<JsonNode>()
                .ToArray();
            if (enableActions.Length == 0)
            {
                return false;
            }

            // The "current false / required true" values match the widgetEditMode == "false" check
            // that WidgetCloseRequiresEditMode already passed for this node.
            node["stateDependencies"] = new JsonArray(
                new JsonObject
                {
                    ["state"] = "widgetEditMode",
                    ["current"] = false,
                    ["required"] = true,
                    ["reason"] = "Widget close/remove actions require desktop edit mode.",
                    ["enableActions"] = new JsonArray(enableActions)
                });
            return true;
        }

        /// <summary>
        /// A node counts as a toggle if its agentPurpose exactly equals the edit-mode purpose,
        /// ignoring case, or if its agentAction passes the ContainsIgnoreCase check for "edit
        /// layout". A node without metadata never counts.
        /// </summary>
        private static bool IsDesktopEditModeToggleNode(JsonObject node)
        {
            var metadata = GetObject(node, "metadata");
            return metadata != null &&
                   (string.Equals(ReadString(metadata, "agentPurpose"), "desktop.layout.edit-mode.toggle", StringComparison.OrdinalIgnoreCase) ||
                    ContainsIgnoreCase(ReadString(metadata, "agentAction"), "edit layout"));
        }

        /// <summary>
        /// Only nodes whose widgetAction is "more" get hints. "remove" needs both widgetCanClose
        /// and widgetCloseAvailable to equal the string "true", while "resize" needs only
        /// widgetCanResize.
        /// </summary>
        private static void AttachWidgetMenuRevealHints(JsonObject node)
        {
            if (!string.Equals(WidgetAction(node), "more", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var metadata = GetObject(node, "metadata");
            if (metadata == null)
            {
                return;
            }

            var reveals = new JsonArray();
            if (string.Equals(ReadString(metadata, "widgetCanClose"), "true", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(ReadString(metadata, "widgetCloseAvailable"), "true", StringComparison.OrdinalIgnoreCase))
            {
                reveals.Add("remove");
            }

            if (string.Equals(ReadString(metadata, "widgetCanResize"), "true", StringComparison.OrdinalIgnoreCase))
            {
                reveals.Add("resize");
            }

            // If nothing would be revealed, the node is left untouched, with no empty
            // revealsActions array and no guidance.
            if (reveals.Count == 0)
            {
                return;
            }

            node["revealsActions"] = reveals;
            node["guidance"] =
                "This widget menu action reveals transient menu actions. Execute it, refresh/browse current candidates, then choose the explicit revealed menu item nodeId.";
        }

        /// <summary>
        /// Any one of four tests is enough: kind "widget", role "widget", metadata controlKind
        /// "widget", or a non-blank widgetId with a blank widgetAction. The last test separates the
        /// widget itself from its action buttons, which carry a widgetAction.
        /// </summary>
        private static bool IsWidgetSubjectNode(JsonObject node)
        {
            var metadata = GetObject(node, "metadata");
            return IsOneOf(ReadString(node, "kind"), "widget") ||
                   IsOneOf(ReadString(node, "role"), "widget") ||
                   string.Equals(metadata == null ? null : ReadString(metadata, "controlKind"), "widget", StringComparison.OrdinalIgnoreCase) ||
                   (!string.IsNullOrWhiteSpace(WidgetId(node)) && string.IsNullOrWhiteSpace(metadata == null ? null : ReadString(metadata, "widgetAction")));
        }

        /// <summary>
        /// An action node needs metadata, an owner id, a widgetAction and either explicit
        /// interactivity or one of the listed verbs in its actions array. A node that fails any of
        /// these is never grouped under a widget.
        /// </summary>
        private static bool IsRelatedWidgetActionNode(JsonObject node)
        {
            var metadata = GetObject(node, "metadata");
            if (metadata == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(RelatedWidgetOwnerId(node)) ||
                string.IsNullOrWhiteSpace(ReadString(metadata, "widgetAction")))
            {
                return false;
            }

            return IsExplicitInteractiveNode(node) ||
                   HasArrayValue(node, "actions", "click") ||
                   HasArrayValue(node, "actions", "open") ||
                   HasArrayValue(node, "actions", "invoke") ||
                   HasArrayValue(node, "actions", "read");
        }

        private static string? WidgetId(JsonObject node)
        {
            var metadata = GetObject(node, "metadata");
            return metadata == null ? null : ReadString(metadata, "widgetId");
        }

        /// <summary>
        /// Passes both widgetOwnerId and widgetId to ReadString. Action nodes are grouped by this
        /// value, while subjects are looked up by WidgetId alone.
        /// </summary>
        private static string? RelatedWidgetOwnerId(JsonObject node)
        {
            var metadata = GetObject(node, "metadata");
            return metadata == null ? null : ReadString(metadata, "widgetOwnerId", "widgetId");
        }

        /// <summary>
        /// All three flags must be present with exactly these string values: close is supported,
        /// close is not available now, and edit mode is off. A missing flag makes the result false.
        /// </summary>
        private static bool WidgetCloseRequiresEditMode(JsonObject node)
        {
            var metadata = GetObject(node, "metadata");
            return metadata != null &&
                   string.Equals(ReadString(metadata, "widgetCanClose"), "true", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(ReadString(metadata, "widgetCloseAvailable"), "false", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(ReadString(metadata, "widgetEditMode"), "false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The result depends on WidgetCloseRequiresEditMode, so a node that needs edit mode gets
        /// the state-dependency text even when it also has related actions.
        /// </summary>
        private static string WidgetSubjectGuidance(JsonObject node)
        {
            return WidgetCloseRequiresEditMode(node)
                ? "This widget node declares close/remove support, but those actions are not currently available because desktop edit mode is false. Choose a stateDependencies.enableActions nodeId first, refresh the graph, then choose an explicit remove action nodeId from refreshed facts."
                : "This node is a subject/container. For operations on it, inspect relatedActions and choose an explicit child action nodeId, then refresh the graph after actions that reveal menus or other transient controls.";
        }

        /// <summary>
        /// Returns the empty string instead of null so the value works as a sort key in the ThenBy
        /// ordering of related actions.
        /// </summary>
        private static string WidgetAction(JsonObject node)
        {
            var metadata = GetObject(node, "metadata");
            return metadata == null ? string.Empty : ReadString(metadata, "widgetAction") ?? string.Empty;
        }

        /// <summary>
        /// Builds a reduced copy for embedding under relatedActions. Arrays go through
        /// CloneJsonNode rather than being attached directly, because a JsonNode can belong to only
        /// one parent and the source node stays in the list.
        /// </summary>
        private static JsonObject CompactWidgetRelatedActionNode(JsonObject node)
        {
            var metadata = GetObject(node, "metadata");
            return new JsonObject
            {
                ["nodeId"] = ReadNodeId(node),
                ["role"] = ReadString(node, "role"),
                ["kind"] = ReadString(node, "kind"),
                ["name"] = ReadString(node, "name"),
                ["text"] = ReadString(node, "text"),
                ["actions"] = CloneJsonNode(GetArray(node, "actions")),
                ["revealsActions"] = CloneJsonNode(GetArray(node, "revealsActions")),
                ["metadata"] = metadata == null
                    ? null
                    : new JsonObject
                    {
                        ["widgetAction"] = ReadString(metadata, "widgetAction"),
                        ["widgetOwnerId"] = ReadString(metadata, "widgetOwnerId"),
                        ["widgetSizeSpan"] = ReadString(metadata, "widgetSizeSpan"),
                        ["widgetEditMode"] = ReadString(metadata, "widgetEditMode"),
                        ["widgetCloseAvailable"] = ReadString(metadata, "widgetCloseAvailable"),
                        ["widgetCanClose"] = ReadString(metadata, "widgetCanClose"),
                        ["agentLabel"] = ReadString(metadata, "agentLabel"),
                        ["agentPurpose"] = ReadString(metadata, "agentPurpose")
                    }
            };
        }

        /// <summary>
        /// Keeps a different metadata subset from the related-action copy: agent fields plus
        /// desktopEditMode, which describe the toggle instead of widget flags.
        /// </summary>
        private static JsonObject CompactStateDependencyActionNode(JsonObject node)
        {
            var metadata = GetObject(node, "metadata");
            return new JsonObject
            {
                ["nodeId"] = ReadNodeId(node),
                ["role"] = ReadString(node, "role"),
                ["kind"] = ReadString(node, "kind"),
                ["name"] = ReadString(node, "name"),
                ["text"] = ReadString(node, "text"),
                ["actions"] = CloneJsonNode(GetArray(node, "actions")),
                ["metadata"] = metadata == null
                    ? null
                    : new JsonObject
                    {
                        ["agentLabel"] = ReadString(metadata, "agentLabel"),
                        ["agentPurpose"] = ReadString(metadata, "agentPurpose"),
                        ["agentAction"] = ReadString(metadata, "agentAction"),
                        ["agentState"] = ReadString(metadata, "agentState"),
                        ["desktopEditMode"] = ReadString(metadata, "desktopEditMode")
                    }
            };
        }

        /// <summary>
        /// Objects are sorted by route affinity (highest first), then objects with no route, then
        /// display name and name. At most 48 objects are taken. Within each object, action members
        /// come first, then the rest by name.
        /// </summary>
        private static void AddNodesFromAgentObjects(
            List<JsonObject> nodes,
            IReadOnlyList<BrinoRexAgentObjectDescriptor> objects,
            string? currentRoute,
            bool allowLiveObjectMutations)
        {
            var added = 0;
            foreach (var agentObject in objects
                         .OrderByDescending(agentObject => ObjectRouteAffinity(agentObject, currentRoute))
                         .ThenByDescending(agentObject => agentObject.Route == null ? 1 : 0)
                         .ThenBy(agentObject => agentObject.DisplayName, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(agentObject => agentObject.Name, StringComparer.OrdinalIgnoreCase)
                         .Take(48))
            {
                AddAgentObjectNode(nodes, agentObject, currentRoute);
                foreach (var member in agentObject.Members
                             .Where(member => ShouldExposeLiveObjectMember(member, allowLiveObjectMutations))
                             .OrderBy(member => string.Equals(member.Kind, "action", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                             .ThenBy(member => member.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // The limit of 220 counts member nodes across all objects, not object nodes.
                    // Each object node is added before its members are checked. So once the limit
                    // is reached, the next object node is still appended before the method
                    // returns.
                    if (added >= 220)
                    {
                        return;
                    }

                    AddAgentObjectMemberNode(nodes, agentObject, member, currentRoute);
                    added++;
                }
            }
        }

        /// <summary>
        /// When mutations are allowed, every member is exposed. Otherwise only state members and
        /// read-only members appear.
        /// </summary>
        private static bool ShouldExposeLiveObjectMember(BrinoRexAgentObjectMemberDescriptor member, bool allowLiveObjectMutations)
        {
            return allowLiveObjectMutations || CanExecuteLiveObjectMember(member);
        }

        private static bool CanExecuteLiveObjectMember(BrinoRexAgentObjectMemberDescriptor member)
        {
            return member is not null &&
                   (IsStateMemberKind(member.Kind) ||
                    member.IsReadOnly);
        }

        /// <summary>
        /// This is the node-level form of CanExecuteLiveObjectMember and reads the metadata keys
        /// memberKind and isReadOnly. The isReadOnly value must read as true, so a missing or null
        /// flag counts as not read-only.
        /// </summary>
        private static bool CanExecuteLiveObjectNode(JsonObject node)
        {
            var metadata = GetObject(node, "metadata");
            if (metadata == null)
            {
                return false;
            }

            return IsStateMemberKind(ReadString(metadata, "memberKind")) || ReadBool(metadata, "isReadOnly") == true;
        }

        private static bool IsStateMemberKind(string? kind)
        {
            return string.Equals(kind, "state", StringComparison.OrdinalIgnoreCase);
        }

        private static void AddAgentObjectNode(
            List<JsonObject> nodes,
            BrinoRexAgentObjectDescriptor agentObject,
            string? currentRoute)
        {
            // An affinity of 2 or more puts the node in the page scope. Lower values, including
            // objects for other routes, are labelled liveObject.
            var affinity = ObjectRouteAffinity(agentObject, currentRoute);
            var scope = affinity >= 2 ? "page" : "liveObject";
            nodes.Add(new JsonObject
            {
                ["nodeId"] = "agent-object:" + StableHash(string.Join("|", agentObject.Name, agentObject.ScopeKey, agentObject.Route)),
                ["sourceKind"] = "agentObject",
                ["scope"] = scope,
                ["sourcePath"] = "diagnostics.agentObjects",
                ["role"] = "object",
                ["kind"] = "agent-object",
                ["name"] = Truncate(agentObject.DisplayName, 96),
                ["text"] = Truncate(agentObject.Description, 160),
                ["visible"] = true,
                ["disabled"] = false,
                ["actions"] = new JsonArray(),
                ["metadata"] = new JsonObject
                {
                    ["objectName"] = agentObject.Name,
                    ["objectDisplayName"] = agentObject.DisplayName,
                    ["objectDescription"] = Truncate(agentObject.Description, 300),
                    ["objectTypeName"] = agentObject.TypeName,
                    ["objectClrType"] = agentObject.ClrType,
                    ["objectRoute"] = agentObject.Route,
                    ["objectScopeKey"] = agentObject.ScopeKey,
                    ["memberCount"] = agentObject.Members.Count
                },
                ["candidateRetrievalOnly"] = true
            });
        }
    }
}
