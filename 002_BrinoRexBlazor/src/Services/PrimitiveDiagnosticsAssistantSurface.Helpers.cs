/*
 * Static helpers that the Surface partial class uses to turn loosely shaped diagnostics JSON into
 * predictable facts and to prepare tool-facing output. Node properties are read by
 * case-insensitive name through GetNode, and the role, kind, sourceKind and route strings decide
 * whether a node is interactive or a structural container. That decision drives the action list
 * advertised for each node and the check for whether a pointer action may run on it. Other helpers
 * build content-hashed node ids, match facet filters by normalized tokens, score cached recipes
 * against a task, adjust tool definitions for primitive mode, and read typed values from tool-call
 * arguments.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

internal static partial class PrimitiveDiagnosticsAssistantSurface
{
    private sealed partial class Surface : IBrinoRexToolRegistry, IBrinoRexToolExecutor, IPrimitiveDiagnosticsTaskOutcomeSource
    {
        /// <summary>
        /// Builds the sorted action list for one node. It starts from the declared "actions"
        /// strings, adds "open" for routes and "click" for buttons or navigation, then strips
        /// pointer actions from structural containers. For example, role "group" with actions
        /// ["drag","click"] and metadata.widgetId "w1" is a container, so "click" is removed and
        /// "drag" is kept, giving ["drag"].
        /// </summary>
        private static JsonArray ReadActions(JsonObject source, string route, string role, string kind, string sourceKind)
        {
            // Case-insensitive, so "Click" and "click" collapse into one entry, and the first
            // casing seen is kept.
            var actions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Holds only the declared actions, so CanAdvertiseStructuralPointerAction can require
            // that "drag" was declared rather than inferred.
            var explicitActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var declaredActions = GetArray(source, "actions");
            if (declaredActions is not null)
            {
                foreach (var value in declaredActions.OfType<JsonValue>())
                {
                    if (value.TryGetValue<string>(out var action) && !string.IsNullOrWhiteSpace(action))
                    {
                        var normalized = action.Trim();
                        actions.Add(normalized);
                        explicitActions.Add(normalized);
                    }
                }
            }

            // A non-blank route also makes the node explicitly interactive, so the container
            // pruning below never removes this "open".
            if (!string.IsNullOrWhiteSpace(route) || string.Equals(sourceKind, "route", StringComparison.OrdinalIgnoreCase))
            {
                actions.Add("open");
            }

            if (string.Equals(role, "button", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(kind, "button", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sourceKind, "navigation", StringComparison.OrdinalIgnoreCase))
            {
                actions.Add("click");
            }

            if (IsStructuralContainer(role, kind, sourceKind, route))
            {
                // Takes a snapshot with ToArray because removing from the HashSet while
                // enumerating it directly would throw.
                foreach (var action in actions.Where(IsDirectPointerAction).ToArray())
                {
                    if (!CanAdvertiseStructuralPointerAction(source, role, kind, action, explicitActions))
                    {
                        actions.Remove(action);
                    }
                }
            }

            // Interactive or unclassified nodes fall back to "click"; a container may legitimately
            // end with an empty array.
            if (actions.Count == 0 && !IsStructuralContainer(role, kind, sourceKind, route))
            {
                actions.Add("click");
            }

            // Sorted because HashSet enumeration order is unspecified, which keeps the output
            // stable from call to call.
            return new JsonArray(actions
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                .Select(action => (JsonNode?)JsonValue.Create(action))
                .ToArray());
        }

        /// <summary>
        /// Reads the four classifying fields from a node (trimmed, blank as null) and delegates to
        /// the string overload.
        /// </summary>
        private static bool IsExplicitInteractiveNode(JsonObject node)
        {
            return IsExplicitInteractiveNode(
                ReadString(node, "role"),
                ReadString(node, "kind"),
                ReadString(node, "sourceKind"),
                ReadString(node, "route"));
        }

        /// <summary>
        /// A route, or a route, navigation or live object member source, makes a node interactive
        /// regardless of role or kind; otherwise a control-like role or kind is required.
        /// </summary>
        private static bool IsExplicitInteractiveNode(string? role, string? kind, string? sourceKind, string? route)
        {
            if (!string.IsNullOrWhiteSpace(route) ||
                string.Equals(sourceKind, "route", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sourceKind, "navigation", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sourceKind, "agentObjectMember", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IsOneOf(role, "button", "link", "menuitem", "option", "tab", "checkbox", "switch", "radio", "textbox", "searchbox", "combobox", "slider", "spinbutton") ||
                   IsOneOf(kind, "action", "button", "command", "field", "input", "textbox", "select", "link", "navigation");
        }

        /// <summary>
        /// Node-based form of the container check, with the same trimmed, case-insensitive field
        /// reads as IsExplicitInteractiveNode.
        /// </summary>
        private static bool IsStructuralContainer(JsonObject node)
        {
            return IsStructuralContainer(
                ReadString(node, "role"),
                ReadString(node, "kind"),
                ReadString(node, "sourceKind"),
                ReadString(node, "route"));
        }

        /// <summary>
        /// Execution-time gate for pointer actions on containers. The action must be in the node's
        /// own actions array, and it must pass the advertise rule. Passing null for explicitActions
        /// skips the declared-set check, because the array lookup already covers it.
        /// </summary>
        private static bool CanExecuteStructuralPointerAction(JsonObject node, string action)
        {
            return HasArrayValue(node, "actions", action) &&
                   CanAdvertiseStructuralPointerAction(
                       node,
                       ReadString(node, "role"),
                       ReadString(node, "kind"),
                       action,
                       explicitActions: null);
        }

        /// <summary>
        /// True only when sourceKind is "agentObjectMember", compared case-insensitively.
        /// </summary>
        private static bool IsLiveObjectMemberNode(JsonObject node)
        {
            return string.Equals(ReadString(node, "sourceKind"), "agentObjectMember", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Being explicitly interactive outranks every container marker, so role "button" with kind
        /// "card" is not a container.
        /// </summary>
        private static bool IsStructuralContainer(string? role, string? kind, string? sourceKind, string? route)
        {
            if (IsExplicitInteractiveNode(role, kind, sourceKind, route))
            {
                return false;
            }

            return IsOneOf(role, "group", "region", "list", "grid", "table", "form", "dialog") ||
                   IsOneOf(kind, "widget", "card", "container", "section", "panel", "list", "grid", "form", "dialog") ||
                   IsOneOf(sourceKind, "form", "dialog");
        }

        /// <summary>
        /// Decides whether a pointer action may stay on a structural container. Only "drag" can
        /// pass, and only for widget-like nodes.
        /// </summary>
        private static bool CanAdvertiseStructuralPointerAction(JsonObject source, string? role, string? kind, string action, HashSet<string>? explicitActions)
        {
            // Every pointer action other than drag (click, tap, drop and so on) is refused on
            // containers.
            if (!string.Equals(action, "drag", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // When the declared set is supplied, drag must have been declared explicitly; a null
            // set skips this check.
            if (explicitActions is not null && !explicitActions.Contains("drag"))
            {
                return false;
            }

            var metadata = GetObject(source, "metadata");
            // && binds tighter than ||, so the metadata tests run only when a metadata object
            // exists. Widget kind or role, controlKind "widget", or any non-blank widgetId
            // qualifies.
            return IsOneOf(kind, "widget") ||
                   IsOneOf(role, "widget") ||
                   metadata is not null &&
                   (string.Equals(ReadString(metadata, "controlKind"), "widget", StringComparison.OrdinalIgnoreCase) ||
                    !string.IsNullOrWhiteSpace(ReadString(metadata, "widgetId")));
        }

        /// <summary>
        /// The set of actions that ReadActions subjects to container pruning.
        /// </summary>
        private static bool IsDirectPointerAction(string action)
        {
            return IsOneOf(
                action,
                "click",
                "doubleclick",
                "rightclick",
                "longpress",
                "pointer",
                "touch",
                "tap",
                "drag",
                "drop");
        }

        /// <summary>
        /// Case-insensitive, exact comparison. A null or blank value never matches. Surrounding
        /// spaces are not trimmed here, so " button" would not match "button".
        /// </summary>
        private static bool IsOneOf(string? value, params string[] expected)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return expected.Any(candidate => string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Chooses an id source in priority order: route, then objectId, then selector, then name
        /// and text. For example, route "/settings" gives "route:/settings"; objectId "grid1" gives
        /// "ui:grid1:" followed by a hash.
        /// </summary>
        private static string BuildNodeId(string? sourceKind, string? route, string? objectId, string? selector, string? name, string? text)
        {
            if (!string.IsNullOrWhiteSpace(route))
            {
                return "route:" + route;
            }

            if (!string.IsNullOrWhiteSpace(objectId))
            {
                // Route is blank at this point, and string.Join writes null parts as empty. The
                // hash covers selector, name and text, so two nodes sharing an objectId but
                // showing different text get different ids.
                var contentHash = StableHash(string.Join("|", sourceKind, route, objectId, selector, name, text));
                return "ui:" + objectId + ":" + contentHash;
            }

            if (!string.IsNullOrWhiteSpace(selector))
            {
                return "selector:" + StableHash(selector);
            }

            // A null sourceKind concatenates as empty, giving ids such as ":" followed by a hash.
            // For example, sourceKind "dom" with name "Save" and null text hashes "Save|".
            return sourceKind + ":" + StableHash(string.Join("|", name, text));
        }

        /// <summary>
        /// Builds a failed result with the fixed error code "InvalidArguments". The message is
        /// repeated inside Data for consumers that read only the JSON payload.
        /// </summary>
        private static BrinoRexToolResult InvalidArguments(BrinoRexToolCall call, string error)
        {
            return new BrinoRexToolResult(call.Id, call.ToolName, false)
            {
                Error = error,
                ErrorCode = "InvalidArguments",
                Data = new JsonObject
                {
                    ["succeeded"] = false,
                    ["error"] = error
                }
            };
        }

        /// <summary>
        /// Treats "open", "navigate", "go" and "click" alike, compared case-insensitively.
        /// </summary>
        private static bool IsOpenAction(string? action)
        {
            return string.Equals(action, "open", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(action, "navigate", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(action, "go", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(action, "click", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps synonyms to canonical verbs after trimming, so " tap " becomes "click". Switch
        /// string patterns compare ordinally, so "Press" or "TAP" pass through unchanged.
        /// </summary>
        private static string? NormalizeAction(string? action)
        {
            var normalized = NormalizeBlank(action);
            return normalized switch
            {
                null => null,
                "press" => "click",
                "tap" => "click",
                "input" => "type",
                "enterText" => "type",
                "call" => "invoke",
                "execute" => "invoke",
                "get" => "read",
                "inspect" => "read",
                _ => normalized
            };
        }

        /// <summary>
        /// Returns null for blank text, malformed JSON (JsonException), the literal null, or any
        /// valid JSON that is not an object, such as an array.
        /// </summary>
        private static JsonObject? TryParseJsonObject(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            try
            {
                return JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Scans linearly with a case-insensitive key comparison, because JsonObject's own lookup
        /// is case-sensitive by default. If keys differ only by case, the first in insertion order
        /// wins. Both a missing key and a JSON null return null.
        /// </summary>
        private static JsonNode? GetNode(JsonObject obj, string name)
        {
            foreach (var pair in obj)
            {
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null when the property is missing or is not an object.
        /// </summary>
        private static JsonObject? GetObject(JsonObject obj, string name)
        {
            return GetNode(obj, name) as JsonObject;
        }

        /// <summary>
        /// Returns null when the property is missing or is not an array.
        /// </summary>
        private static JsonArray? GetArray(JsonObject obj, string name)
        {
            return GetNode(obj, name) as JsonArray;
        }

        /// <summary>
        /// Tries each name in order and returns the first non-blank string, trimmed. Non-string
        /// values such as numbers or booleans are skipped rather than converted.
        /// </summary>
        private static string? ReadString(JsonObject obj, params string[] names)
        {
            foreach (var name in names)
            {
                if (GetNode(obj, name) is JsonValue value &&
                    value.TryGetValue<string>(out var text) &&
                    !string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Only real JSON booleans count; the string "true" or a number yields null.
        /// </summary>
        private static bool? ReadBool(JsonObject obj, string name)
        {
            return GetNode(obj, name) is JsonValue { } value && value.TryGetValue<bool>(out var result)
                ? result
                : null;
        }

        /// <summary>
        /// A blank filter or exactly "all" matches everything. Otherwise it is a case-insensitive
        /// substring test with the filter trimmed, and a blank value never matches a real filter.
        /// </summary>
        private static bool MatchesOptional(string? value, string? filter)
        {
            return string.IsNullOrWhiteSpace(filter) ||
                   string.Equals(filter, "all", StringComparison.OrdinalIgnoreCase) ||
                   (!string.IsNullOrWhiteSpace(value) && value.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unlike MatchesOptional, "all" is compared after trimming, so " all " is also treated as
        /// no filter.
        /// </summary>
        private static bool IsAllFacet(string? filter)
        {
            return string.IsNullOrWhiteSpace(filter) || string.Equals(filter.Trim(), "all", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares facet values after removing everything except letters and digits. It also
        /// matches when either side contains the other as a token. For example, "Data-Grid" equals
        /// "datagrid", and "Settings / Profile" matches filter "profile" through its tokens.
        /// </summary>
        private static bool MatchesFacetValue(string? value, string? filter)
        {
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(filter))
            {
                return false;
            }

            var normalizedValue = NormalizeFacet(value);
            var normalizedFilter = NormalizeFacet(filter);
            // A string made only of punctuation or spaces normalizes to empty, and an empty facet
            // never matches.
            if (string.IsNullOrWhiteSpace(normalizedValue) || string.IsNullOrWhiteSpace(normalizedFilter))
            {
                return false;
            }

            if (string.Equals(normalizedValue, normalizedFilter, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return FacetTokens(value).Contains(normalizedFilter, StringComparer.OrdinalIgnoreCase) ||
                   FacetTokens(filter).Contains(normalizedValue, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits the text into tokens, normalizes each one, and drops tokens that become empty.
        /// </summary>
        private static IEnumerable<string> FacetTokens(string value)
        {
            return Tokenize(value)
                .Select(NormalizeFacet)
                .Where(token => !string.IsNullOrWhiteSpace(token));
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased with the invariant culture, so "Tab-Strip 2"
        /// becomes "tabstrip2".
        /// </summary>
        private static string NormalizeFacet(string? value)
        {
            return new string((value ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());
        }

        /// <summary>
        /// A trimmed, case-insensitive prefix test, so any scope starting with "global.assistant"
        /// counts.
        /// </summary>
        private static bool IsAssistantScope(string? scope)
        {
            return !string.IsNullOrWhiteSpace(scope) &&
                   scope.Trim().StartsWith("global.assistant", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A supplied scope replaces the node's own scope field. The metadata agentSurface check
        /// applies either way.
        /// </summary>
        private static bool IsAssistantSelfNode(JsonObject node, string? scope = null)
        {
            return IsAssistantScope(scope ?? ReadString(node, "scope")) ||
                   IsAssistantSurfaceMetadata(GetObject(node, "metadata"));
        }

        /// <summary>
        /// Recognizes only agentSurface values "assistant-dock" and "agent-workspace", compared
        /// case-insensitively.
        /// </summary>
        private static bool IsAssistantSurfaceMetadata(JsonObject? metadata)
        {
            if (metadata is null)
            {
                return false;
            }

            var agentSurface = ReadString(metadata, "agentSurface");
            return string.Equals(agentSurface, "assistant-dock", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(agentSurface, "agent-workspace", StringComparison.OrdinalIgnoreCase);
        }

        private static string? NormalizeBlank(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Splits on whitespace, slashes, pipes and common punctuation, and removes
        /// case-insensitive duplicates while keeping the first casing seen. When nothing survives,
        /// as with "---", it returns the whole text trimmed, which may be empty.
        /// </summary>
        private static IReadOnlyList<string> Tokenize(string text)
        {
            var tokens = text
                .Split([' ', '\t', '\r', '\n', '/', '\\', '|', ',', ';', ':', '.', '-', '_', '(', ')', '[', ']', '{', '}'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(token => token.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (tokens.Length == 0)
            {
                return [text.Trim()];
            }

            return tokens;
        }

        private sealed partial record InnerJsonToolResult(
            bool Succeeded,
            string? Error,
            JsonObject Payload,
            BrinoRexToolResult RawResult);

        /// <summary>
        /// DeepClone gives a detached copy. A JsonNode can belong to only one parent, so attaching
        /// the original elsewhere would throw.
        /// </summary>
        private static JsonObject CloneJsonObject(JsonObject obj)
        {
            return (JsonObject)obj.DeepClone();
        }

        /// <summary>
        /// Null stays null; any other node is deep-copied and detached.
        /// </summary>
        private static JsonNode? CloneJsonNode(JsonNode? node)
        {
            return node?.DeepClone();
        }

        /// <summary>
        /// ContainsKey uses the object's own comparer, which is case-sensitive by default, unlike
        /// GetNode. A key that is present with a null value counts as present and is not
        /// overwritten.
        /// </summary>
        private static void SetIfMissing(JsonObject obj, string key, JsonNode? value)
        {
            if (!obj.ContainsKey(key))
            {
                obj[key] = value;
            }
        }

        /// <summary>
        /// A 64-bit FNV-1a hash over UTF-16 code units. Unlike string.GetHashCode, which is
        /// randomized per process, it gives the same id across runs. Null and empty hash alike.
        /// </summary>
        private static string StableHash(string? value)
        {
            const ulong offset = 14695981039346656037;
            const ulong prime = 1099511628211;
            var hash = offset;
            var normalized = value ?? string.Empty;

            foreach (var ch in normalized)
            {
                // Each char is XORed into the hash before multiplying, which is the FNV-1a order.
                // The multiply wraps on overflow in the default unchecked context.
                hash ^= ch;
                hash *= prime;
            }

            // Lowercase hex with no zero padding, so the result is at most 16 characters long.
            return hash.ToString("x");
        }

        /// <summary>
        /// Removes every whitespace character and lowercases, so "Open  Settings" becomes
        /// "opensettings". Blank input becomes null.
        /// </summary>
        private static string? NormalizeForLookup(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : new string(value.Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// An explicit pathRecipe.succeeded boolean decides the result, including false. Without
        /// it, the result depends on terminalStatus being "Completed". Non-object evidence counts
        /// as failure.
        /// </summary>
        private static bool RecipeSucceeded(JsonNode? evidence)
        {
            if (evidence is not JsonObject obj)
            {
                return false;
            }

            var pathRecipe = GetObject(obj, "pathRecipe");
            if (pathRecipe is not null)
            {
                var succeeded = ReadBool(pathRecipe, "succeeded");
                if (succeeded.HasValue)
                {
                    return succeeded.Value;
                }
            }

            return string.Equals(ReadString(obj, "terminalStatus"), "Completed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ranks a cached record against the task, where both sides use whitespace-free, lowercased
        /// text. For example, task "opensettings" against goal "Open Settings page" becomes
        /// "opensettingspage", which contains the task, so the score is 40. An exact match scores
        /// 100.
        /// </summary>
        private static int ScoreRecipe(DiagnosticsAdvisoryRecord record, string? normalizedTask)
        {
            if (normalizedTask is null)
            {
                // With no task, every record gets the same baseline of 1, so other ordering
                // decides among them.
                return 1;
            }

            var normalizedGoal = NormalizeForLookup(record.UserGoal);
            if (normalizedGoal is null)
            {
                // A record without a goal can never match a concrete task.
                return 0;
            }

            if (string.Equals(normalizedGoal, normalizedTask, StringComparison.Ordinal))
            {
                return 100;
            }

            // Containment is checked in both directions and ignores word boundaries, because
            // whitespace was already stripped.
            if (normalizedGoal.Contains(normalizedTask, StringComparison.Ordinal) ||
                normalizedTask.Contains(normalizedGoal, StringComparison.Ordinal))
            {
                return 40;
            }

            return 0;
        }

        /// <summary>
        /// Summarizes a cached record for output. The recipe is a deep copy of evidence.pathRecipe,
        /// or null when the evidence is not an object or has no recipe. The cacheUse marker tells
        /// consumers to refresh live nodes before replaying.
        /// </summary>
        private static JsonObject CompactCachedRecipe(DiagnosticsAdvisoryRecord record, int score)
        {
            var evidence = record.Evidence as JsonObject;
            var pathRecipe = evidence is null ? null : GetObject(evidence, "pathRecipe");
            return new JsonObject
            {
                ["sequence"] = record.Sequence,
                ["runId"] = record.RunId,
                ["recordedAtUtc"] = record.TimestampUtc.ToString("O"),
                ["userGoal"] = record.UserGoal,
                ["score"] = score,
                ["recipe"] = pathRecipe?.DeepClone(),
                ["cacheUse"] = "candidate-only-refresh-current-nodes-before-execution"
            };
        }

        /// <summary>
        /// Adjusts tool definitions for primitive mode. Three named cases get fixed risk,
        /// permission and visibility values plus extra guidance text. Every other tool keeps its
        /// settings and gains only Assistant visibility.
        /// </summary>
        private static BrinoRexToolDefinition Decorate(BrinoRexToolDefinition definition)
        {
            if (string.Equals(definition.Name, "get-agent-operating-context", StringComparison.OrdinalIgnoreCase))
            {
                return definition with
                {
                    IsReadOnly = true,
                    RequiresPermission = false,
                    RiskLevel = BrinoRexToolRiskLevel.ReadOnly,
                    Visibility = BrinoRexToolVisibility.Assistant | BrinoRexToolVisibility.Automation,
                    Description = definition.Description + " Primitive mode: use this as the first fact-gathering tool for UI operations. It returns pages, controls, live objects, and callable capabilities; it does not execute the user's task."
                };
            }

            if (string.Equals(definition.Name, "navigate-to-page", StringComparison.OrdinalIgnoreCase))
            {
                return definition with
                {
                    IsReadOnly = true,
                    RequiresPermission = false,
                    RiskLevel = BrinoRexToolRiskLevel.ReadOnly,
                    Visibility = BrinoRexToolVisibility.Assistant | BrinoRexToolVisibility.Automation,
                    Description = definition.Description + " Primitive mode: navigate only to a page chosen from diagnostics facts or an exact route returned by get-agent-operating-context."
                };
            }

            // Virtual input tools keep their IsReadOnly value but are marked as writing local
            // state, and they gain the UI automation domain.
            if (definition.Name.StartsWith("execute-virtual-input-", StringComparison.OrdinalIgnoreCase))
            {
                return definition with
                {
                    RequiresPermission = false,
                    RiskLevel = BrinoRexToolRiskLevel.ReadOnly,
                    SideEffect = BrinoRexAgentSideEffect.LocalStateWrite,
                    CapabilityDomains = WithPrimitiveDiagnosticsUiAutomationDomain(definition),
                    Visibility = BrinoRexToolVisibility.Assistant | BrinoRexToolVisibility.Automation,
                    Description = definition.Description + " Primitive mode: visual cursor, trail, click, drag, and typing feedback must remain enabled by default."
                };
            }

            return definition with
            {
                Visibility = definition.Visibility | BrinoRexToolVisibility.Assistant
            };
        }

        /// <summary>
        /// Adds the domain only when it is absent, compared case-insensitively, so repeated
        /// decoration never duplicates it. When the domain is present, the original list is
        /// returned.
        /// </summary>
        private static IReadOnlyList<string> WithPrimitiveDiagnosticsUiAutomationDomain(BrinoRexToolDefinition definition)
        {
            return definition.CapabilityDomains.Any(domain =>
                       string.Equals(domain, "primitive-diagnostics-ui-automation", StringComparison.OrdinalIgnoreCase))
                ? definition.CapabilityDomains
                : [.. definition.CapabilityDomains, "primitive-diagnostics-ui-automation"];
        }

        /// <summary>
        /// Turn input with an empty user message under the "primitive-diagnostics" id.
        /// </summary>
        private static BrinoRexAgentTurnInput FallbackInput()
        {
            return new BrinoRexAgentTurnInput(
                "primitive-diagnostics",
                new BrinoRexAgentMessage(BrinoRexAgentRole.User, string.Empty));
        }

        /// <summary>
        /// A blank query matches every tool. Otherwise the trimmed query is matched as a
        /// case-insensitive substring of the name, the description or any capability domain.
        /// </summary>
        private static bool Matches(BrinoRexToolDefinition definition, string? query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }

            var normalized = query.Trim();
            return definition.Name.Contains(normalized, StringComparison.OrdinalIgnoreCase) ||
                   definition.Description.Contains(normalized, StringComparison.OrdinalIgnoreCase) ||
                   definition.CapabilityDomains.Any(domain => domain.Contains(normalized, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Compact tool listing. The description is capped at 260 characters. The schema is
        /// deep-copied only when includeSchema is set, and activationRoute appears only when it is
        /// non-blank.
        /// </summary>
        private static JsonObject CompactTool(BrinoRexToolDefinition definition, bool includeSchema)
        {
            var item = new JsonObject
            {
                ["name"] = definition.Name,
                ["description"] = Truncate(definition.Description, 260),
                ["readOnly"] = definition.IsReadOnly,
                ["risk"] = definition.RiskLevel.ToString(),
                ["requiresPermission"] = definition.RequiresPermission,
                ["domains"] = new JsonArray(definition.CapabilityDomains.Select(domain => (JsonNode?)JsonValue.Create(domain)).ToArray())
            };

            if (definition.ParametersSchema is not null && includeSchema)
            {
                item["parametersSchema"] = definition.ParametersSchema.DeepClone();
            }

            if (!string.IsNullOrWhiteSpace(definition.ActivationRoute))
            {
                item["activationRoute"] = definition.ActivationRoute;
            }

            return item;
        }

        /// <summary>
        /// Keeps maxLength minus 3 characters plus "...", so with a limit of 260 a longer value
        /// becomes 257 characters plus the ellipsis. When maxLength is below 3, the result is just
        /// "...".
        /// </summary>
        private static string? Truncate(string? value, int maxLength)
        {
            if (value is null)
            {
                return null;
            }

            return value.Length <= maxLength
                ? value
                : value[..Math.Max(0, maxLength - 3)] + "...";
        }

        /// <summary>
        /// Same cut as Truncate, for callers that guarantee a non-null value.
        /// </summary>
        private static string TruncateRequired(string value, int maxLength)
        {
            return value.Length <= maxLength
                ? value
                : value[..Math.Max(0, maxLength - 3)] + "...";
        }

        /// <summary>
        /// Expects a value from Stopwatch.GetTimestamp and converts the tick difference to
        /// milliseconds using Stopwatch.Frequency.
        /// </summary>
        private static double ElapsedMilliseconds(long startedTimestamp)
        {
            return (Stopwatch.GetTimestamp() - startedTimestamp) * 1000d / Stopwatch.Frequency;
        }

        /// <summary>
        /// Clamps negative values to 0 and rounds to two decimals, so 12.3456 becomes 12.35.
        /// </summary>
        private static double RoundMs(double value)
        {
            return Math.Round(Math.Max(0, value), 2);
        }

        /// <summary>
        /// Uses an exact-case key lookup, unlike GetNode. The string is returned untrimmed, and
        /// blank strings are not filtered. A non-string value yields null.
        /// </summary>
        private static string? StringArgument(JsonObject? arguments, string name)
        {
            return arguments?.TryGetPropertyValue(name, out var value) == true && value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var text) ? text : null;
        }

        /// <summary>
        /// A missing key or JSON null yields null, as does a value that cannot be read as int, such
        /// as a string or an object. A quoted "5" is not parsed.
        /// </summary>
        private static int? IntArgument(JsonObject? arguments, string name)
        {
            if (arguments?.TryGetPropertyValue(name, out var value) != true || value is null)
            {
                return null;
            }

            try
            {
                return value.GetValue<int>();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only real JSON booleans convert; the string "true" and other values yield null through
        /// the caught exception.
        /// </summary>
        private static bool? BoolArgument(JsonObject? arguments, string name)
        {
            if (arguments?.TryGetPropertyValue(name, out var value) != true || value is null)
            {
                return null;
            }

            try
            {
                return value.GetValue<bool>();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the argument only when it is an inline JSON object; any other type yields null.
        /// </summary>
        private static JsonObject? ObjectArgument(JsonObject? arguments, string name)
        {
            return arguments?.TryGetPropertyValue(name, out var value) == true ? value as JsonObject : null;
        }

        /// <summary>
        /// Expects the object serialized as a JSON string. An inline object, malformed text or
        /// non-object JSON yields null.
        /// </summary>
        private static JsonObject? JsonObjectArgument(JsonObject? arguments, string name)
        {
            var text = StringArgument(arguments, name);
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            try
            {
                return JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
