/*
 * Places its content next to an anchor element by asking a JavaScript module for coordinates and
 * rendering them as an inline position style. The module is imported on first render. Position is
 * recomputed after a render that follows new parameters, and every 200 ms while AutoUpdateMode is
 * Auto. If the module is missing or the call fails, a fixed 100px fallback is used instead.
 * Disposal stops the timer, waits for the last timer-started update, then releases the module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components;

public partial class SxAnchoredRegion : IAsyncDisposable
{
    private readonly string _regionId = $"sx-anchored-region-{Guid.NewGuid():N}";
    /// <summary>
    /// Stays null if the import failed, and UpdatePositionAsync then uses the fallback style.
    /// </summary>
    private IJSObjectReference? _jsPositionModule;
    private string _positionStyle = "";
    private System.Threading.Timer? _updateTimer;
    /// <summary>
    /// Starts true so the first render computes a position.
    /// </summary>
    private bool _pendingUpdate = true;
    private bool _isDisposed;
    /// <summary>
    /// Holds only the most recently started timer update; DisposeAsync awaits it.
    /// </summary>
    private Task _autoUpdateTask = Task.CompletedTask;

    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string? AnchorId { get; set; }

    [Parameter]
    public TooltipPosition Position { get; set; } = TooltipPosition.Bottom;

    [Parameter]
    public AutoUpdateMode AutoUpdateMode { get; set; } = AutoUpdateMode.None;

    [Parameter]
    public bool FixedPlacement { get; set; } = false;

    private string GetRegionId()
    {
        return string.IsNullOrWhiteSpace(Id) ? _regionId : Id!;
    }

    protected override void OnParametersSet()
    {
        // Marks the position stale; the recompute happens in OnAfterRenderAsync, once the region
        // element exists to be measured.
        _pendingUpdate = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                var module = await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import",
                    BrinoRexJsModulePaths.MenuPositionForHost);
                _jsPositionModule = module;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load anchored region JS module: {ex.Message}");
            }
        }

        if (_pendingUpdate)
        {
            // Cleared before updating because UpdatePositionAsync calls StateHasChanged, which
            // renders and re-enters this method; with the flag still set, that would recompute in
            // an endless loop.
            _pendingUpdate = false;
            await UpdatePositionAsync();
        }

        // Setup auto-update timer
        if (AutoUpdateMode == AutoUpdateMode.Auto && _updateTimer == null)
        {
            // Timer callbacks run off the renderer's context, so each tick goes through
            // RunAutoUpdateAsync, which uses InvokeAsync.
            _updateTimer = new System.Threading.Timer(_ =>
            {
                if (_isDisposed) return;
                _autoUpdateTask = RunAutoUpdateAsync();
            }, null, 200, 200); // Every 200ms
        }
        else if (AutoUpdateMode != AutoUpdateMode.Auto && _updateTimer != null)
        {
            // Switching away from Auto stops the ticks; switching back creates a new timer on a
            // later render.
            _updateTimer.Dispose();
            _updateTimer = null;
        }
    }

    private async Task RunAutoUpdateAsync()
    {
        try
        {
            await InvokeAsync(UpdatePositionAsync);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Anchored region auto-update error: {ex.Message}");
        }
    }

    private async Task UpdatePositionAsync()
    {
        // Without an anchor id there is nothing to position against, and the last style is kept.
        if (_isDisposed || string.IsNullOrWhiteSpace(AnchorId))
            return;

        var positionMode = FixedPlacement ? "fixed" : "absolute";

        if (_jsPositionModule == null)
        {
            _positionStyle = $"position: {positionMode}; top: 100px; left: 100px;";
            StateHasChanged();
            return;
        }

        try
        {
            // Position.ToString().ToLower() turns the enum name into the placement string, so
            // TooltipPosition.Bottom is sent as "bottom".
            var position = await _jsPositionModule.InvokeAsync<AnchoredRegionPosition>(
                "calculateMenuPosition",
                AnchorId,
                GetRegionId(),
                new Dictionary<string, object?>
                {
                    ["preferredPlacement"] = Position.ToString().ToLower(),
                    ["preferredAlignment"] = "start",
                    ["offset"] = 4,
                    ["viewportPadding"] = 8
                });

            // Invariant formatting keeps a '.' decimal separator, so 12.5 becomes "12.5px" and not
            // "12,5px" under a comma-decimal culture.
            _positionStyle = FormattableString.Invariant($"position: {positionMode}; top: {position.Top}px; left: {position.Left}px;");
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Anchored region positioning error: {ex.Message}");
            _positionStyle = $"position: {positionMode}; top: 100px; left: 100px;";
            StateHasChanged();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so timer ticks that are already queued, and any update still running, return
        // early.
        _isDisposed = true;

        _updateTimer?.Dispose();

        try
        {
            // Waits for the last update so it does not call into the module after the module is
            // disposed.
            await _autoUpdateTask;
        }
        catch
        {
            // Ignore
        }

        if (_jsPositionModule != null)
        {
            try
            {
                await _jsPositionModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // Circuit disconnected
            }
            catch (TaskCanceledException)
            {
                // Task cancelled
            }
        }
    }

    /// <summary>
    /// Receives the top and left values returned by calculateMenuPosition.
    /// </summary>
    private class AnchoredRegionPosition
    {
        public double Top { get; set; }
        public double Left { get; set; }
    }
}
