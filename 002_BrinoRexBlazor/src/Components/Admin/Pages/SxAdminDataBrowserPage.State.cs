/*
 * Holds the state of a Blazor admin data-browser page: injected services, queryable field
 * metadata, user and row lists, paging counters, filter, sort and search selections, mobile drawer
 * state and suggestion bookkeeping. No methods are declared here; other parts of the partial class
 * read and change these members.
 */
using BrinoRex.Blazor.Components.Admin.Services;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;
using Microsoft.AspNetCore.Components;
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Localization;

namespace BrinoRex.Blazor.Components.Admin.Pages;

/// <summary>
/// Técnico database browser profesional.
/// </summary>
public partial class SxAdminDataBrowserPage : LocalizedComponentBase
{
    // ---- Dependencies
    [Inject] private IAdminUserService2 Svc { get; set; } = null!;
    /// <summary>
    /// Registered by AddNextDesignSystemWithAspNetCore (AddLocalization).
    /// </summary>
    [Inject] private IStringLocalizer<AdminResources>? Localizer { get; set; }

    // ---- State
    private List<QueryableFieldInfo> Fields { get; } = new();
    /// <summary>
    /// Fields, Users and Plans are get-only with initializers, so each list instance stays the same
    /// for the component's life and updates must change their contents rather than assign a new
    /// list.
    /// </summary>
    private List<TableUserInfo> Users { get; } = new();
    private List<DataRow> Plans { get; } = new();

    private string? SelectedNs { get; set; }

    private const int PageSize = 10;
    /// <summary>
    /// CurrentPage and TotalPages start at 1 and TotalHits at 0 before any data is loaded.
    /// </summary>
    private int CurrentPage { get; set; } = 1;
    private int TotalPages { get; set; } = 1;
    private int TotalHits { get; set; } = 0;

    // Controles de tabla para "ghosting" (evitar parpadeo visual durante refresh)
    private int _loadVersion;

    private string? _fChosenFilterField;
    private string? _fSelectedOp;

    private bool _filterColumnsReady;
    private bool _filterFieldLocked;

    // Query + selection
    private string? _selectedFilterField;
    private string? _trackedFilterField;

    private string? _lastSelectedNs;
    private string? _lastSelectedTable;

    private string? LastSortField { get; set; }
    private bool LastSortDesc { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null, so it can be enumerated without a null check.
    /// </summary>
    private IReadOnlyList<string> LastSearchTerms { get; set; } = Array.Empty<string>();

    // UI
    private bool _showMobileSideNav;

    // Mobile UX: one panel at a time
    private DrawerKind _mobileDrawerKind = DrawerKind.None;

    /// <summary>
    /// Both drawer flags derive from this single enum value, so the filter and insights drawers can
    /// never be open at the same time.
    /// </summary>
    private DrawerKind MobileDrawerKind => _mobileDrawerKind;
    private bool MobileFilterDrawerOpen => _mobileDrawerKind == DrawerKind.Filters;
    private bool MobileInsightsDrawerOpen => _mobileDrawerKind == DrawerKind.Insights;

    // Search (guardado en array S1..S4)
    private string? _filterTerm;
    private string? _fSearch;

    // Suggestions (field=value)
    private IReadOnlyList<UserFilterSuggestion> _filterSuggestions = Array.Empty<UserFilterSuggestion>();
    private string? _filterSuggestBasis;
    private CancellationTokenSource? _filterSuggestCts;
    private long _filterSuggestSeq;

}
