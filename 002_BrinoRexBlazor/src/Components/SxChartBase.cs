using System.Text.Json;
using System.Text.Json.Serialization;
using BrinoRex.Blazor.Components.Charting;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Base of the option-driven charts: a subclass renders the container, captures it in
/// <see cref="ChartContainer"/> and builds its series options; the base adds title, tooltip and
/// legend and hands the options to the chart script after each render where they or the theme
/// changed.
/// </summary>
public abstract class SxChartBase : SxComponentBase, IAsyncDisposable
{
    private const string ModulePath = "./_content/BrinoRex.Blazor/js/sx-charts.js";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    [Inject] private IJSRuntime JS { get; set; } = null!;

    private IJSObjectReference? _module;
    private string? _renderedOptions, _renderedTheme;

    /// <summary>Title drawn above the chart; also the accessible name when AriaLabel is unset.</summary>
    [Parameter] public string? ChartTitle { get; set; }

    [Parameter] public string? AriaLabel { get; set; }

    [Parameter] public bool ShowLegend { get; set; }

    [Parameter] public bool ShowTooltip { get; set; } = true;

    /// <summary>Colour palette handed to the chart script in series order.</summary>
    [Parameter] public string[]? Colors { get; set; }

    [Parameter] public string? Theme { get; set; }

    /// <summary>The element the chart is drawn into; set by the subclass's render tree.</summary>
    protected ElementReference ChartContainer { get; set; }

    protected abstract string GetChartCssClass();

    protected virtual string? GetTooltipTrigger() => "item";

    /// <summary>Series and axis options of the chart, merged into the full option object.</summary>
    protected abstract object BuildSeriesOptions();

    /// <summary>The full option object: title, tooltip, legend, colours and the series options.</summary>
    protected virtual Dictionary<string, object?> BuildOptions()
    {
        var options = new Dictionary<string, object?>();
        if (!string.IsNullOrEmpty(ChartTitle))
        {
            options["title"] = new { text = ChartTitle };
        }
        if (ShowTooltip)
        {
            options["tooltip"] = new { trigger = GetTooltipTrigger() ?? "item" };
        }
        if (ShowLegend)
        {
            options["legend"] = new { show = true };
        }
        if (Colors is { Length: > 0 })
        {
            options["color"] = Colors;
        }
        ChartOptions.Merge(options, BuildSeriesOptions());
        return options;
    }

    /// <summary>The options as the JSON the chart script reads.</summary>
    public string GetOptionsJson() => JsonSerializer.Serialize(BuildOptions(), JsonOptions);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var json = GetOptionsJson();
        if (!firstRender && json == _renderedOptions && Theme == _renderedTheme)
        {
            return;
        }
        _renderedOptions = json;
        _renderedTheme = Theme;
        try
        {
            _module ??= await JS.InvokeAsync<IJSObjectReference>("import", ModulePath);
            await _module.InvokeVoidAsync("renderChart", ChartContainer, json, Theme);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (InvalidOperationException)
        {
            // Prerendering: no JS runtime yet; the first interactive render draws the chart.
            _renderedOptions = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_module != null)
        {
            try
            {
                await _module.InvokeVoidAsync("disposeChart", ChartContainer);
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
            _module = null;
        }
        GC.SuppressFinalize(this);
    }
}
