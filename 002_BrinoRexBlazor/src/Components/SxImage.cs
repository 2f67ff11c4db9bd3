/*
 * Shows an image whose class hides it while loading or after an error; the load and error handlers
 * clear the loading flag and re-render, and a new Src restores the hidden loading state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

public partial class SxImage : SxComponentBase
{
    /// <summary>
    /// Changing Src resets the loading and error flags, so a new source starts with the placeholder.
    /// </summary>
    [Parameter] public string Src { get; set; } = "";
    [Parameter] public string Alt { get; set; } = "";
    [Parameter] public ObjectFit Fit { get; set; }

    private bool _isLoading = true;
    private bool _hasError = false;
    private string _lastSrc = "";

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        // Comparing with the last seen Src keeps unrelated parameter updates from hiding an image
        // that has already loaded.
        if (_lastSrc != Src)
        {
            _lastSrc = Src;
            _isLoading = true;
            _hasError = false;
        }
    }

    private string GetStyle() => CombineStyle();

    private string GetImageClass()
    {
        return CombineClass(
            "sx-image",
            $"{Fit.ToString().ToLower()}",
            (_isLoading || _hasError) ? "sx-image-hidden" : null
        );
    }

    private void HandleLoad()
    {
        _isLoading = false;
        StateHasChanged();
    }

    private void HandleError()
    {
        _isLoading = false;
        _hasError = true;
        StateHasChanged();
    }
}
