/*
 * Declares part of a component class derived from LocalizedComponentBase, holding a grid request
 * size constant and private state fields.
 */
using System.Buffers;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components.Admin.Pages;

public partial class SxAdminDataBrowserPage : LocalizedComponentBase
{
    private const int DefaultGridRequestSize = 50;

    /// <summary>
    /// Nullable and starts as null, so a null value marks no selection.
    /// </summary>
    private string? _drawerSelectionKey;
    private int _appliedOpenFiltersRequestId;
    private int _appliedOpenInsightsRequestId;
    /// <summary>
    /// Typed long, so totals above int.MaxValue still fit.
    /// </summary>
    private long _gridTotalCount;
    private bool _gridHasLoaded;
}
