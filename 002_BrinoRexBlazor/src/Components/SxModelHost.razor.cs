using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Owns a lightweight presentation model and renders its child content only after asynchronous initialization succeeds.
/// </summary>
/// <typeparam name="TModel">The presentation model type.</typeparam>
public class SxModelHost<
    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors |
                                DynamicallyAccessedMemberTypes.PublicProperties)]
    TModel> : SxComponentBase, IAsyncDisposable
    where TModel : SxPresentationModel
{
    /// <summary>
    /// Services is used both to create host-owned models and as the context passed to
    /// InitializeAsync.
    /// </summary>
    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    /// <summary>Provides an explicit, caller-owned presentation model.</summary>
    [Parameter]
    public TModel? Model { get; set; }

    /// <summary>Identifies the current model-binding revision.</summary>
    [Parameter]
    public string? ModelKey { get; set; }

    /// <summary>Creates a host-owned presentation model when <see cref="Model"/> is omitted.</summary>
    [Parameter]
    public Func<IServiceProvider, TModel>? ModelFactory { get; set; }

    /// <summary>Receives the initialized model for the component's single visual output.</summary>
    [Parameter]
    public RenderFragment<TModel>? ChildContent { get; set; }

    /// <summary>Optional output rendered while model initialization is still pending.</summary>
    [Parameter]
    public RenderFragment? LoadingContent { get; set; }

    /// <summary>
    /// _activeModel is set as soon as a model is picked, while _initializedModel is set only after
    /// InitializeAsync finishes; rendering reads only the latter, so LoadingContent shows until
    /// then.
    /// </summary>
    private TModel? _activeModel;
    private TModel? _initializedModel;
    private bool _ownsModel;
    private string? _activeModelKey;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Once initialized, only ChildContent is rendered; a null ChildContent renders nothing
        // rather than falling back to LoadingContent.
        if (_initializedModel is not null)
        {
            __builder.AddContent(0, ChildContent?.Invoke(_initializedModel));
            return;
        }

        __builder.AddContent(1, LoadingContent);
    }

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // The key falls back in this order: ModelKey, then the external model's hash code, then
        // the type name. Owned models therefore share a fixed key unless ModelKey changes.
        var nextModelKey = ModelKey ?? Model?.GetHashCode().ToString(CultureInfo.InvariantCulture) ??
                           typeof(TModel).FullName;

        var sameExternalModel = Model is not null && ReferenceEquals(Model, _activeModel);
        var sameOwnedModel = Model is null && _ownsModel && _activeModel is not null;

        // Rebinding is skipped only when the same model source and the same key are seen again;
        // any other change releases the old model and rebuilds.
        if ((sameExternalModel || sameOwnedModel) &&
            string.Equals(nextModelKey, _activeModelKey, StringComparison.Ordinal))
        {
            return;
        }

        // The old model is released first, so the view returns to LoadingContent while the new
        // model initializes.
        await ReleaseActiveModelAsync();

        _activeModel = Model ?? CreateModel();
        // Only models the host created are disposed later; models supplied by the caller are only
        // unsubscribed.
        _ownsModel = Model is null;
        _activeModelKey = nextModelKey;

        if (_activeModel is not null)
        {
            // The handler is attached before InitializeAsync so that change notifications raised
            // during initialization are not missed.
            _activeModel.Changed += HandleModelChanged;
            var model = _activeModel;
            await
                model.InitializeAsync(new SxPresentationModelContext(Services, _activeModelKey, this), default);
            if (ReferenceEquals(model, _activeModel))
            {
                _initializedModel = model;
            }
        }
    }

    private TModel CreateModel()
    {
        // ModelFactory wins over ActivatorUtilities; a factory that returns null falls back to DI
        // construction.
        return ModelFactory?.Invoke(Services) ?? ActivatorUtilities.CreateInstance<TModel>(Services);
    }

    private void HandleModelChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private async ValueTask ReleaseActiveModelAsync()
    {
        if (_activeModel is null)
        {
            return;
        }

        // The handler is unsubscribed before disposal so a disposing model cannot trigger a
        // rerender of this host.
        _activeModel.Changed -= HandleModelChanged;

        if (_ownsModel)
        {
            await _activeModel.DisposeAsync();
        }

        _activeModel = null;
        _initializedModel = null;
        _ownsModel = false;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await ReleaseActiveModelAsync();
    }
}
