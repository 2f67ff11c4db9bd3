namespace BrinoRex.Blazor.Components;

using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime.Agents;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Blazor.Presentation.Agent;

/// <summary>
/// Directory of BrinoRex orchestrator agents rendered with Simplex controls. Clicking a row selects
/// the agent whose chat the shell should show.
/// </summary>
public partial class SxAgentDirectoryPanel : LocalizedComponentBase
{
    /// <summary>
    /// Upper bound, in bytes, for a directory package imported through the picker. The limit is
    /// enforced while reading so an oversized file is rejected before being buffered wholesale.
    /// </summary>
    private const long MaxImportBytes = 1048576;

    /// <summary>
    /// This prefix must match the base64 encoding done in BuildExportHref. Browsers decode the href
    /// body as base64 only when it carries the ";base64" marker.
    /// </summary>
    private const string DataJsonPrefix = "data:application/json;base64,";

    /// <summary>
    /// Generation of the import picker's <see cref="InputFile"/>, used as its key. Advancing it
    /// after every pick rebuilds the picker, so choosing the same file again still fires
    /// <c>OnChange</c>.
    /// </summary>
    private int _importPickCount;

    public SxAgentDirectoryPanel() : base() { }

    /// <summary>Tag appearance for an agent's activity state.</summary>
    private static TagAppearance StatusAppearance(BrinoRexAgentActivityState state) =>
        state switch
        {
            BrinoRexAgentActivityState.Running => TagAppearance.Brand,
            BrinoRexAgentActivityState.WaitingForApproval => TagAppearance.Warning,
            _ => TagAppearance.Neutral,
        };

    /// <summary>
    /// Derived <c>data:</c> hrefs that download agent definitions as JSON without any backend or
    /// JS: one agent, or the whole roster when no agent id is given. The hrefs are cached for the
    /// roster instance they were built from.
    /// </summary>
    private IReadOnlyList<SxAgentDirectoryPanelModel.AgentRowVm>? _exportRoster;
    private string? _exportAllHref;

    private string ExportHref(SxAgentDirectoryPanelModel model, string? agentId = null)
    {
        // A new roster instance invalidates every cached href.
        if (!ReferenceEquals(_exportRoster, model.Agents))
        {
            // Clearing both caches together keeps a per-agent href and the whole-roster href from
            // ever coming from different roster instances.
            _exportHrefCache.Clear();
            _exportAllHref = null;
            // The check is by reference identity, so the model must publish a new list when the
            // roster changes. Changes made in place to the same list would keep serving stale
            // hrefs.
            _exportRoster = model.Agents;
        }

        if (agentId is null)
        {
            // A null id means the whole roster. That result is cached apart from the dictionary,
            // because a Dictionary key cannot be null.
            return _exportAllHref ??= BuildExportHref(model, null);
        }

        if (!_exportHrefCache.TryGetValue(agentId, out var href))
        {
            href = BuildExportHref(model, agentId);
            _exportHrefCache[agentId] = href;
        }

        return href;
    }

    /// <summary>
    /// The payload is UTF-8 encoded and then base64 encoded, so the href grows by about a third
    /// over the JSON byte count. A 3,000-byte payload becomes a 4,000-character href plus the
    /// prefix.
    /// </summary>
    private static string BuildExportHref(SxAgentDirectoryPanelModel model, string? agentId) =>
        DataJsonPrefix + Convert.ToBase64String(
            System.Text.Encoding.UTF8.GetBytes(model.BuildExportPayload(agentId)));

    /// <summary>
    /// Reads the picked file fully through a size-capped <see cref="System.IO.Stream"/>: an
    /// oversized selection is rejected from its declared size without buffering, and a read that
    /// exceeds the cap is rejected the same way, so no oversized package reaches the model for
    /// parsing. The picker generation advances in a <c>finally</c>, so the picker is rebuilt
    /// after every pick.
    /// </summary>
    private async System.Threading.Tasks.Task HandleImportFileAsync(InputFileChangeEventArgs e, SxAgentDirectoryPanelModel model)
    {
        // Every exit runs through the finally below, including the early returns, a rejection and
        // an exception thrown by the import itself. So the picker key always advances once per
        // pick.
        try
        {
            if (e.File.Size > MaxImportBytes)
            {
                // Declared-size fast path: nothing was buffered.
                model.RejectOversizedImport();
                return;
            }

            string json;
            try
            {
                // Passing the cap here matters even after the size check above. The stream
                // enforces the same limit while reading, so it throws IOException instead of
                // buffering past 1048576 bytes.
                using var stream = e.File.OpenReadStream(MaxImportBytes);
                using var reader = new System.IO.StreamReader(stream);
                // The whole file is read into a single string. This is bounded by the stream cap
                // above.
                json = await reader.ReadToEndAsync();
            }
            catch (System.IO.IOException)
            {
                // The cap check inside OpenReadStream fired while reading — the same reporting
                // as the declared-size fast path above.
                model.RejectOversizedImport();
                return;
            }

            // Only text that passed both size checks reaches parsing. Version and format errors
            // are reported by the model through ImportError.
            await model.ImportFromJsonAsync(json);
        }
        finally
        {
            // Rebuild the picker (see _importPickCount).
            _importPickCount++;
        }
    }

    private string ScopeText(BrinoRexAgentDefinitionScope scope) =>
        scope == BrinoRexAgentDefinitionScope.TaskOverride
            ? L["AgentDirectory.ScopeTask"]
            : L["AgentDirectory.ScopeProvisioned"];

    /// <summary>
    /// One localized line per import rejection: an unsupported package version has its own line,
    /// every other error shares the generic malformed-package line.
    /// </summary>
    private string ImportErrorText(BrinoRexAgentDefinitionPackageError error) =>
        error == BrinoRexAgentDefinitionPackageError.UnsupportedVersion
            ? L["AgentDirectory.ImportUnsupportedVersion"]
            : L["AgentDirectory.ImportInvalid"];

    /// <summary>Compact label for one agent's usage accumulator.</summary>
    private static string FormatUsage(long tokens, decimal? costUsd) => AgentUsageFormat.Compact(tokens, costUsd);

    /// <summary>
    /// Closes the editor and then refreshes the model, so the directory reflects the saved or
    /// deleted agent.
    /// </summary>
    private static async System.Threading.Tasks.Task CloseEditorAsync(SxAgentDirectoryPanelModel model)
    {
        // The editor is closed before awaiting the refresh, so it is already gone while the
        // directory reloads.
        model.CloseEditor();
        await model.RefreshAsync();
    }

    private string StatusText(BrinoRexAgentActivityState state) =>
        state switch
        {
            BrinoRexAgentActivityState.Running => L["AgentDirectory.Status.Running"],
            BrinoRexAgentActivityState.WaitingForApproval => L["AgentDirectory.Status.WaitingApproval"],
            _ => L["AgentDirectory.Status.Idle"],
        };

    /// <summary>
    /// The cache is keyed by agent id with ordinal comparison, matching the ordinal selection check
    /// in the markup. Ids that differ only in case get separate entries.
    /// </summary>
    private readonly Dictionary<string, string> _exportHrefCache = new(StringComparer.Ordinal);
}
