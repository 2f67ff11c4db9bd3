/*
 * Declares the global-page contract and internal diagnostics-UI helper interfaces.
 * IGlobalPageService opens a page from a request and returns its id, and it moves pages between
 * floating and expanded forms. It switches or closes pages either directly or through
 * Request...Async counterparts that return ValueTask<bool>. RegisterTransitionHandler attaches a
 * per-page GlobalPageTransitionHandler. The internal interfaces classify a diagnostics UI intent,
 * complete a plan from a JSON planning context, and expose the outcome of a primitive diagnostics
 * task.
 */
using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq.Expressions;
    using System.Net.Http;
    using System.Net.WebSockets;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using Markdig;
    using Microsoft.AspNetCore.Components;
    using Microsoft.Extensions.Options;
    using BrinoRex.AI.Abstractions;
    using BrinoRex.AI.Providers.Abstractions;
    using BrinoRex.Core;
    using BrinoRex.Core.Services.Diagnostics;
    using BrinoRex.Blazor.Components;
    using BrinoRex.Blazor.FileManager;
    using BrinoRex.Blazor.Models;
    using BrinoRex.Blazor.Presentation;
    using BrinoRex.AI.Runtime;

namespace BrinoRex.Blazor.Services
{
    /// <summary>
    /// The three kinds match the three Request...Async methods by name: switch, close and close
    /// all.
    /// </summary>
    public enum GlobalPageTransitionKind
    {
        SwitchTo,
        Close,
        CloseAll,
    }

    public interface IGlobalPageService
    {
        string? ActivePageId { get; }

        IReadOnlyList<GlobalPageInfo> Pages { get; }

        bool HasGlobalPages { get; }

        /// <summary>
        /// This is the only settable property in the contract.
        /// </summary>
        bool IsSoloMode { get; set; }

        event Action? CloseWindowRequested;

        string Open(GlobalPageOpenRequest request);

        void Float(string pageId, GlobalPageSurfaceOptions? options = null);

        void FloatActivePage(GlobalPageSurfaceOptions? options = null);

        void Expand(string pageId);

        void ExpandActivePage();

        ValueTask<bool> RequestSwitchToAsync(
            string pageId,
            CancellationToken cancellationToken = default);

        ValueTask<bool> RequestCloseAsync(
            string pageId,
            CancellationToken cancellationToken = default);

        ValueTask<bool> RequestCloseAllAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns an IDisposable, and the interface has no other member for removing a handler.
        /// </summary>
        IDisposable RegisterTransitionHandler(
            string pageId,
            GlobalPageTransitionHandler handler);

        /// <summary>
        /// These are the direct forms, which return nothing, alongside the Request...Async forms
        /// that return a bool.
        /// </summary>
        void SwitchTo(string pageId);

        void Close(string pageId);

        void CloseAll();

        void RegisterDefinition(GlobalPageDefinition def);

        /// <summary>
        /// May return null when no definition matches the id.
        /// </summary>
        GlobalPageDefinition? GetDefinition(string pageId);

        void UpdateBackgroundSeedHex(string pageId, string? backgroundSeedHex);

        event Action? Changed;
    }
}

namespace BrinoRex.Blazor.Services
{
    internal interface IDiagnosticsUiIntentClassifier
    {
        Task<DiagnosticsUiIntentDecision?> TryClassifyDiagnosticsUiIntentAsync(string task, CancellationToken cancellationToken = default);
    }

    internal interface IDiagnosticsUiPlanCompleter
    {
        /// <summary>
        /// Takes the planning context as a mutable JsonObject, and the completion may come back
        /// null.
        /// </summary>
        Task<DiagnosticsUiPlanCompletion?> TryCompleteDiagnosticsUiPlanAsync(string task, System.Text.Json.Nodes.JsonObject planningContext, CancellationToken cancellationToken = default);
    }

    internal interface IPrimitiveDiagnosticsTaskOutcomeSource
    {
        PrimitiveDiagnosticsTaskOutcome? TaskOutcome { get; }

        bool HasStateChangingUiActivity { get; }

        bool DispatchStalled { get; }

        string? TaskOperationRecordId { get; }

        /// <summary>
        /// Returns a ValueTask, which under the library's rules should be awaited only once.
        /// </summary>
        ValueTask FinalizeTaskOutcomeAsync(CancellationToken cancellationToken = default);
    }
}
