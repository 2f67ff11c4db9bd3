/*
 * Checks and repairs the requestCoverage JSON a model writes, comparing it with a typed property
 * schema, a virtual input plan or the results of agent object calls. Semantic matching finds a
 * descriptor option, or one of its aliases, in free text. ASCII words must stand alone, while
 * other text matches more loosely, and both the repair method and the conflict methods rely on
 * this. The virtual input methods collect the plan's object ids and selectors once and ask whether
 * each coverage item cites one of them. Coverage items are mutable JsonObject nodes, so the
 * normalizers change items in place and then serialize the whole tree again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Exposes the generic UI operation pipeline as a model-friendly reusable agent object.
/// </summary>
public sealed partial class DiagnosticsUiOperatorCapabilities
{
    /// <summary>
    /// Replaces option values in propertyJson when the task names exactly one option of that
    /// property, and rewrites the coverage items to agree. It returns true only if something
    /// changed. repairedCoverage can come back rewritten even when it returns false, while
    /// repairedValues then stays the caller's dictionary.
    /// </summary>
    private static bool TryRepairPropertyValuesFromDescriptorSemantics(
        string task,
        IReadOnlyDictionary<string, string> propertyValues,
        string requestCoverage,
        SxComponentPropertyMutationResult schema,
        out IReadOnlyDictionary<string, string> repairedValues,
        out string repairedCoverage,
        out string reason)
    {
        repairedValues = propertyValues;
        repairedCoverage = requestCoverage;
        reason = "no descriptor semantic repair was available";
        // A null schema, a blank task or no values returns false with all outputs equal to the
        // inputs.
        if (schema is null || string.IsNullOrWhiteSpace(task) || propertyValues.Count == 0)
            return false;

        // A copy, so the caller's dictionary is never changed.
        var values = new Dictionary<string, string>(propertyValues, StringComparer.Ordinal);
        var changed = false;
        foreach (var (propertyId, propertyValue) in propertyValues)
        {
            var normalizedProperty = NormalizeBlank(propertyId);
            var normalizedValue = NormalizeBlank(propertyValue);
            if (normalizedProperty is null || normalizedValue is null)
                continue;

            var property = schema.Properties.FirstOrDefault(property =>
                string.Equals(property.Id, normalizedProperty, StringComparison.OrdinalIgnoreCase));
            if (property is null)
                continue;

            // Only a single match counts; a task that names two options of one property leaves it
            // alone. Example: options small and large, task "make it large", value small: the
            // value becomes large.
            var matchedOptions = FindSemanticOptions(task, property).Distinct(StringComparer.Ordinal).ToArray();
            if (matchedOptions.Length != 1 || string.Equals(matchedOptions[0], normalizedValue, StringComparison.Ordinal))
                continue;

            values[property.Id] = matchedOptions[0];
            changed = true;
        }

        // The second pass reads the values from the first pass, so an item for a property that was
        // already fixed gets the repaired value.
        var coverage = TryParseJsonNode(requestCoverage);
        if (coverage is not null)
        {
            foreach (var item in ExtractCoverageItems(coverage))
            {
                var propertyId = NormalizeBlank(ReadString(item, "propertyId"));
                if (propertyId is null)
                    continue;

                var property = schema.Properties.FirstOrDefault(property =>
                    string.Equals(property.Id, propertyId, StringComparison.OrdinalIgnoreCase));
                // Items for unknown properties, or for properties with no entry in propertyJson,
                // are left as they are.
                if (property is null || !values.TryGetValue(property.Id, out var selectedValue))
                    continue;

                var matchedOptions = FindSemanticOptions(task, property).Distinct(StringComparer.Ordinal).ToArray();
                if (matchedOptions.Length != 1)
                    continue;

                selectedValue = NormalizeBlank(selectedValue);
                if (selectedValue is null)
                    continue;

                if (!string.Equals(matchedOptions[0], selectedValue, StringComparison.Ordinal))
                {
                    selectedValue = matchedOptions[0];
                    values[property.Id] = selectedValue;
                    changed = true;
                }
                else
                {
                    // Missing flags count as acceptable here. A matching value whose item is
                    // flagged unsupported, not covered or not exact, or names a different value,
                    // still counts as a change, so the caller receives the rewritten coverage.
                    var coverageMatchesSelected = ReadBool(item, "unsupported") != true &&
                                                  ReadBool(item, "covered") != false &&
                                                  ReadBool(item, "exact") != false &&
                                                  CoverageItemHasExactValue(item, selectedValue);
                    if (!coverageMatchesSelected)
                    {
                        changed = true;
                    }
                }

                // Every item for a property with a single match is rewritten as exact coverage of
                // the selected value; optionValue is set only when the property has options.
                item["propertyId"] = property.Id;
                item["value"] = selectedValue;
                item["schemaValue"] = selectedValue;
                if (property.Options.Count > 0)
                {
                    item["optionValue"] = selectedValue;
                }

                item["covered"] = true;
                item["exact"] = true;
                item["unsupported"] = false;
                item["reason"] = "normalized by live descriptor semantic aliases";
            }

            // Serialized again whenever the coverage parsed, even if nothing changed.
            repairedCoverage = coverage.ToJsonString(JsonOptions);
        }

        if (!changed)
            return false;

        repairedValues = values;
        reason = "normalized propertyJson option values from live descriptor semantic aliases";
        return true;
    }

    /// <summary>
    /// The value may appear in any of the three fields, compared ordinally.
    /// </summary>
    private static bool CoverageItemHasExactValue(JsonObject item, string value) =>
        string.Equals(ReadString(item, "value"), value, StringComparison.Ordinal) ||
        string.Equals(ReadString(item, "schemaValue"), value, StringComparison.Ordinal) ||
        string.Equals(ReadString(item, "optionValue"), value, StringComparison.Ordinal);

    /// <summary>
    /// Decides whether a virtual input plan should be tried as a property schema change instead. It
    /// says yes as soon as any item names a propertyId. Otherwise the plan must parse, have
    /// actions, have no type action and at least one target. An exactly covered item that is
    /// neither verification-only nor route-only must also cite none of those targets.
    /// </summary>
    private static bool ShouldTryPropertySchemaAlternativeForVirtualInput(string requestCoverage, string planJson)
    {
        if (string.IsNullOrWhiteSpace(planJson))
            return false;

        var coverage = TryParseJsonNode(requestCoverage);
        if (ExtractCoverageItems(coverage).Any(item => NormalizeBlank(ReadString(item, "propertyId")) is not null))
            return true;

        if (!TryResolvePlanSequence(planJson, out var sequence, out _) || sequence is null || sequence.Actions.Count == 0)
            return false;

        // A plan that types text never switches to the property schema path.
        if (sequence.Actions.Any(action =>
                string.Equals(NormalizeBlank(action.TypeOrDefault()), "type", StringComparison.OrdinalIgnoreCase)))
            return false;

        var (plannedObjectIds, plannedSelectors) = CollectVirtualInputPlanTargetSets(sequence);
        if (plannedObjectIds.Count + plannedSelectors.Count == 0)
            return false;

        return ExtractCoverageItems(coverage).Any(item =>
            ReadBool(item, "covered") == true &&
            ReadBool(item, "exact") == true &&
            ReadBool(item, "unsupported") != true &&
            !CoverageItemIsVerificationOnly(item) &&
            !CoverageItemIsRouteOnly(item) &&
            !CoverageItemReferencesPlannedVirtualInputTarget(item, plannedObjectIds, plannedSelectors));
    }

    /// <summary>
    /// The item's intent, requested text, requested intent and value are searched for options.
    /// Because the item's own value is part of that text, an item whose value names the selected
    /// option never conflicts. The error names the first option matched.
    /// </summary>
    private static bool TryFindConflictingCoverageAlias(
        JsonObject coverageItem,
        SxComponentPropertyMutationDescriptor descriptor,
        string selectedValue,
        out string error)
    {
        error = "";
        var matchedOptions = FindCoverageAliasOptions(coverageItem, descriptor).ToArray();
        if (matchedOptions.Length == 0 ||
            matchedOptions.Any(option => string.Equals(option, selectedValue, StringComparison.Ordinal)))
            return false;

        error = $"Model requestCoverage mentions descriptor alias for option '{matchedOptions[0]}' but propertyJson selected '{selectedValue}' for property id '{descriptor.Id}'.";
        return true;
    }

    /// <summary>
    /// Same rule as the coverage alias check, but for any text; source is the word used in the
    /// error message.
    /// </summary>
    private static bool TryFindConflictingSemanticOption(
        string text,
        SxComponentPropertyMutationDescriptor descriptor,
        string selectedValue,
        string source,
        out string error)
    {
        error = "";
        var matchedOptions = FindSemanticOptions(text, descriptor).Distinct(StringComparer.Ordinal).ToArray();
        if (matchedOptions.Length == 0 ||
            matchedOptions.Any(option => string.Equals(option, selectedValue, StringComparison.Ordinal)))
            return false;

        error = $"The {source} mentions descriptor semantic value for option '{matchedOptions[0]}' but propertyJson selected '{selectedValue}' for property id '{descriptor.Id}'.";
        return true;
    }

    private static IEnumerable<string> FindCoverageAliasOptions(JsonObject coverageItem, SxComponentPropertyMutationDescriptor descriptor)
    {
        var coverageText = BuildCoverageSemanticText(coverageItem);
        return FindSemanticOptions(coverageText, descriptor);
    }

    /// <summary>
    /// Yields options in descriptor order, each at most once per option entry, first by the option
    /// text itself and otherwise by any of its aliases. A blank text yields nothing.
    /// </summary>
    private static IEnumerable<string> FindSemanticOptions(string text, SxComponentPropertyMutationDescriptor descriptor)
    {
        if (string.IsNullOrWhiteSpace(text))
            yield break;

        foreach (var option in descriptor.Options)
        {
            if (SemanticTextContainsAlias(text, option))
            {
                yield return option;
                continue;
            }

            if (!descriptor.OptionAliases.TryGetValue(option, out var aliases))
                continue;

            if (aliases.Any(alias => SemanticTextContainsAlias(text, alias)))
                yield return option;
        }
    }

    /// <summary>
    /// Blank fields are dropped before joining, so a missing field adds no extra spaces.
    /// </summary>
    private static string BuildCoverageSemanticText(JsonObject coverageItem) =>
        string.Join(
            " ",
            new[]
            {
                ReadString(coverageItem, "intent"),
                ReadString(coverageItem, "requestedText"),
                ReadString(coverageItem, "requestedIntent"),
                ReadString(coverageItem, "value")
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Single-character ASCII aliases never match. Non-ASCII aliases match as plain substrings
    /// ignoring case, except a lone CJK character, which must not be followed by another CJK
    /// character. ASCII aliases must have a non-letter-or-digit, or the edge of the text, on both
    /// sides.
    /// </summary>
    private static bool SemanticTextContainsAlias(string text, string alias)
    {
        var normalizedAlias = NormalizeBlank(alias);
        if (normalizedAlias is null)
            return false;

        if (normalizedAlias.Length < 2 && IsAsciiWordLike(normalizedAlias))
            return false;

        if (!IsAsciiWordLike(normalizedAlias))
        {
            return normalizedAlias.Length == 1 && IsCjkLike(normalizedAlias[0])
                ? ContainsStandaloneCjkAlias(text, normalizedAlias[0])
                : text.Contains(normalizedAlias, StringComparison.OrdinalIgnoreCase);
        }

        // Every occurrence is tried, because an early one may sit inside a word: alias red in
        // "bored red" fails at index 2 and matches at index 6.
        var index = text.IndexOf(normalizedAlias, StringComparison.OrdinalIgnoreCase);
        while (index >= 0)
        {
            var beforeBoundary = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
            var afterIndex = index + normalizedAlias.Length;
            var afterBoundary = afterIndex >= text.Length || !char.IsLetterOrDigit(text[afterIndex]);
            if (beforeBoundary && afterBoundary)
                return true;

            index = text.IndexOf(normalizedAlias, index + 1, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// Whitespace counts, so a multi-word alias such as "dark blue" is still checked for word
    /// boundaries.
    /// </summary>
    private static bool IsAsciiWordLike(string value) =>
        value.All(ch => ch <= 127 && (char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch) || ch is '-' or '_'));

    /// <summary>
    /// Only the following character is checked. The alias counts before a space, punctuation or the
    /// end of the text, whatever comes before it.
    /// </summary>
    private static bool ContainsStandaloneCjkAlias(string text, char alias)
    {
        var index = text.IndexOf(alias);
        while (index >= 0)
        {
            var afterIndex = index + 1;
            if (afterIndex >= text.Length || !IsCjkLike(text[afterIndex]))
                return true;

            index = text.IndexOf(alias, index + 1);
        }

        return false;
    }

    /// <summary>
    /// Unicode ranges for CJK Unified Ideographs with Extension A, CJK Compatibility Ideographs,
    /// Hiragana and Katakana, and Hangul Syllables.
    /// </summary>
    private static bool IsCjkLike(char ch) =>
        ch is >= '\u3400' and <= '\u9fff' or >= '\uf900' and <= '\ufaff' or >= '\u3040' and <= '\u30ff' or >= '\uac00' and <= '\ud7af';

    /// <summary>
    /// Fails at the first item flagged unsupported, not covered or not exact, unless that item is
    /// verification-only and cites no planned action type. It also fails at the first exactly
    /// covered action item that cites none of the plan's object ids or selectors. Items with
    /// missing flags pass unchecked, and the parsed coverage is returned in every case.
    /// </summary>
    private static PropertyCoverageValidation ValidateVirtualInputCoverage(
        string requestCoverage,
        VirtualInputSequenceRequest sequence)
    {
        var coverage = TryParseJsonNode(requestCoverage);
        var coverageItems = ExtractCoverageItems(coverage).ToArray();
        var plannedActionTypes = sequence.Actions
            .Select(action => NormalizeBlank(action.TypeOrDefault()))
            .Where(value => value is not null)
            .Select(value => value!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var (plannedObjectIds, plannedSelectors) = CollectVirtualInputPlanTargetSets(sequence);

        foreach (var item in coverageItems)
        {
            var covered = ReadBool(item, "covered");
            var exact = ReadBool(item, "exact");
            var unsupported = ReadBool(item, "unsupported");
            if (unsupported is true || covered is false || exact is false)
            {
                if (!CoverageItemReferencesPlannedVirtualInputAction(item, plannedActionTypes) &&
                    CoverageItemIsVerificationOnly(item))
                {
                    continue;
                }

                // The message falls back through intent, requested text and a generic phrase, so
                // it always has something to name.
                var intent = ReadString(item, "intent") ?? ReadString(item, "requestedText") ?? "requested UI action";
                var reason = ReadString(item, "reason") ?? "not exactly covered by live diagnostics descriptors";
                return new PropertyCoverageValidation(
                    false,
                    "Model requestCoverage says '" + intent + "' is not exactly executable: " + reason,
                    coverage);
            }

            if (covered is not true || exact is not true)
                continue;

            if (CoverageItemIsVerificationOnly(item) || CoverageItemIsRouteOnly(item))
                continue;

            if (!CoverageItemReferencesPlannedVirtualInputTarget(item, plannedObjectIds, plannedSelectors))
            {
                var intent = ReadString(item, "intent") ?? ReadString(item, "requestedText") ?? "requested UI action";
                return new PropertyCoverageValidation(
                    false,
                    "Model requestCoverage claims exact virtual input coverage for '" + intent + "' without citing an exact objectId or selector from planJson.",
                    coverage);
            }
        }

        return new PropertyCoverageValidation(true, null, coverage);
    }

    /// <summary>
    /// Runs only when there is exactly one action item, the plan types text, that item is exactly
    /// covered but cites no target, and the plan has exactly one target in all. It then writes that
    /// object id or selector onto the item, so the target check in ValidateVirtualInputCoverage
    /// finds it.
    /// </summary>
    private static bool TryNormalizeSingleTargetVirtualInputCoverage(
        string requestCoverage,
        VirtualInputSequenceRequest sequence,
        out string normalizedCoverage)
    {
        normalizedCoverage = "";
        var coverage = TryParseJsonNode(requestCoverage);
        if (coverage is null)
            return false;

        var coverageItems = ExtractCoverageItems(coverage).ToArray();
        var targetReferencingCoverageItems = coverageItems
            .Where(item =>
                !CoverageItemIsVerificationOnly(item) &&
                !CoverageItemIsRouteOnly(item))
            .ToArray();
        if (targetReferencingCoverageItems.Length != 1)
            return false;

        if (!sequence.Actions.Any(action =>
                string.Equals(NormalizeBlank(action.TypeOrDefault()), "type", StringComparison.OrdinalIgnoreCase)))
            return false;

        var item = targetReferencingCoverageItems[0];
        if (ReadBool(item, "covered") != true || ReadBool(item, "exact") != true || ReadBool(item, "unsupported") == true)
            return false;

        var (objectIds, selectors) = CollectVirtualInputPlanTargetSets(sequence);
        if (CoverageItemReferencesPlannedVirtualInputTarget(item, objectIds, selectors))
            return false;

        if (objectIds.Count + selectors.Count != 1)
            return false;

        // The object id is preferred. SingleOrDefault cannot see two elements here, because the
        // combined count is one.
        if (objectIds.SingleOrDefault() is { } objectId)
        {
            item["objectId"] = objectId;
        }
        else if (selectors.SingleOrDefault() is { } selector)
        {
            item["selector"] = selector;
        }
        else
        {
            return false;
        }

        item["coverageReferenceSource"] = "planJson-single-target";
        normalizedCoverage = coverage.ToJsonString(JsonOptions);
        return true;
    }

    /// <summary>
    /// Applies to plans with two or more targets and action items that name no propertyId. If every
    /// such item is exactly covered and at least one cites no planned target, each item that cites
    /// none receives the full lists of object ids and selectors.
    /// </summary>
    private static bool TryNormalizeMultiTargetVirtualInputCoverage(
        string requestCoverage,
        VirtualInputSequenceRequest sequence,
        out string normalizedCoverage)
    {
        normalizedCoverage = "";
        var coverage = TryParseJsonNode(requestCoverage);
        if (coverage is null)
            return false;

        var coverageItems = ExtractCoverageItems(coverage)
            .Where(item => !CoverageItemIsVerificationOnly(item) && !CoverageItemIsRouteOnly(item))
            .ToArray();
        if (coverageItems.Length == 0 || coverageItems.Any(item => NormalizeBlank(ReadString(item, "propertyId")) is not null))
            return false;

        if (coverageItems.Any(item =>
                ReadBool(item, "covered") != true ||
                ReadBool(item, "exact") != true ||
                ReadBool(item, "unsupported") == true))
        {
            return false;
        }

        var (plannedObjectIds, plannedSelectors) = CollectVirtualInputPlanTargetSets(sequence);
        if (plannedObjectIds.Count + plannedSelectors.Count < 2 ||
            coverageItems.All(item => CoverageItemReferencesPlannedVirtualInputTarget(item, plannedObjectIds, plannedSelectors)))
        {
            return false;
        }

        var objectIds = new JsonArray(plannedObjectIds.Select(value => JsonValue.Create(value)).ToArray());
        var selectors = new JsonArray(plannedSelectors.Select(value => JsonValue.Create(value)).ToArray());
        foreach (var item in coverageItems)
        {
            if (CoverageItemReferencesPlannedVirtualInputTarget(item, plannedObjectIds, plannedSelectors))
                continue;

            // Each item gets its own deep clone, because a JsonNode can belong to only one parent.
            item["objectIds"] = (JsonArray)objectIds.DeepClone();
            item["selectors"] = (JsonArray)selectors.DeepClone();
            item["coverageReferenceSource"] = "planJson-target-set";
        }

        normalizedCoverage = coverage.ToJsonString(JsonOptions);
        return true;
    }

    /// <summary>
    /// Only the flags are checked: a missing flag passes, while unsupported, not covered or not
    /// exact fails at the first such item, and no targets are compared.
    /// </summary>
    private static PropertyCoverageValidation ValidateAgentObjectActionCoverage(string requestCoverage)
    {
        var coverage = TryParseJsonNode(requestCoverage);
        var coverageItems = ExtractCoverageItems(coverage).ToArray();
        foreach (var item in coverageItems)
        {
            var covered = ReadBool(item, "covered");
            var exact = ReadBool(item, "exact");
            var unsupported = ReadBool(item, "unsupported");
            if (unsupported is not true && covered is not false && exact is not false)
                continue;

            var intent = ReadString(item, "intent") ?? ReadString(item, "requestedText") ?? "requested typed UI action";
            var reason = ReadString(item, "reason") ?? "not exactly covered by live agent object descriptors";
            return new PropertyCoverageValidation(
                false,
                "Model requestCoverage says '" + intent + "' is not exactly executable: " + reason,
                coverage);
        }

        return new PropertyCoverageValidation(true, null, coverage);
    }

    /// <summary>
    /// Does nothing without an audit service or a run. Each call becomes a step with an id numbered
    /// from 1 and a zero-based index. Its error comes from the call or from the inner result, and
    /// its JSON payload holds the call and its outcome.
    /// </summary>
    private async Task CompleteAgentObjectActionAuditAsync(
        DiagnosticsOperationRun? operationRun,
        AgentObjectActionExecutionResult result,
        CancellationToken cancellationToken)
    {
        if (_operationAudit is null || operationRun is null)
            return;

        var steps = result.Results
            .Select((item, index) => new DiagnosticsOperationAuditStep(
                $"agent-object-{index + 1}",
                index,
                "agent-object-action",
                "live-agent-object",
                $"Invoke {item.Step.ObjectQuery}.{item.Step.MemberName}.",
                item.Result.Succeeded,
                item.Result.Error ?? item.Result.Result?.Error,
                JsonSerializer.SerializeToNode(new
                {
                    item.Step.ObjectQuery,
                    item.Step.MemberName,
                    item.Step.Arguments,
                    item.Result.Succeeded,
                    item.Result.Error,
                    item.Result.Result?.Summary,
                    item.Result.Result?.Data
                }, JsonOptions),
                Endpoint: "agent://diagnostics-ui-operator/agent-object-action"))
            .ToArray();

        await _operationAudit.CompleteAsync(
                operationRun,
                new DiagnosticsOperationCompleteRequest(
                    result.Succeeded ? "succeeded" : "failed",
                    result.Succeeded ? $"Invoked {steps.Length} live agent object action(s)." : "Live agent object action failed.",
                    result.Error,
                    steps),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The action type is read from actionType, then type, then operation; the set's comparer makes
    /// the match ignore case.
    /// </summary>
    private static bool CoverageItemReferencesPlannedVirtualInputAction(JsonObject item, HashSet<string> plannedActionTypes)
    {
        var actionType = ReadString(item, "actionType") ?? ReadString(item, "type") ?? ReadString(item, "operation");
        return actionType is not null && plannedActionTypes.Contains(actionType);
    }

    /// <summary>
    /// True as soon as one target value from the item equals a planned object id or selector
    /// ordinally.
    /// </summary>
    private static bool CoverageItemReferencesPlannedVirtualInputTarget(
        JsonObject item,
        HashSet<string> plannedObjectIds,
        HashSet<string> plannedSelectors)
    {
        foreach (var value in ReadCoverageTargetValues(item))
        {
            if (plannedObjectIds.Contains(value) || plannedSelectors.Contains(value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Collects ids and selectors from each action's Target, From and To, skipping null targets and
    /// blank values; both sets compare ordinally.
    /// </summary>
    private static (HashSet<string> ObjectIds, HashSet<string> Selectors) CollectVirtualInputPlanTargetSets(VirtualInputSequenceRequest sequence)
    {
        var objectIds = new HashSet<string>(StringComparer.Ordinal);
        var selectors = new HashSet<string>(StringComparer.Ordinal);
        foreach (var action in sequence.Actions)
        {
            Add(action.Target);
            Add(action.From);
            Add(action.To);
        }

        return (objectIds, selectors);

        void Add(VirtualInputTarget? target)
        {
            var objectId = NormalizeBlank(target?.ObjectId);
            if (objectId is not null)
            {
                objectIds.Add(objectId);
            }

            var selector = NormalizeBlank(target?.Selector);
            if (selector is not null)
            {
                selectors.Add(selector);
            }
        }
    }
}
