/*
 * Shows the user's tenant when tenancy is enabled and there is at least one membership. A single
 * membership renders a static logo and name; several memberships render a select of tenant names.
 * Picking a name maps it back to a membership, switches the tenant context to that tenant, and
 * then raises OnTenantChanged with the new tenant id.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Components;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;

namespace BrinoRex.Blazor.Components.Identity;

public class SxTenantSwitcher : ComponentBase
{
    [Parameter]
    public EventCallback<string> OnTenantChanged { get; set; }

    [Parameter]
    public bool ShowLogo { get; set; } = true;

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? Style { get; set; }

    [Parameter]
    public ControlSize Size { get; set; } = ControlSize.Medium;

    /// <summary>
    /// This injection is nullable: a null context, disabled tenancy or an empty membership list all
    /// make the component render nothing.
    /// </summary>
    [Inject]
    private ITenantContext? TenantContext { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (TenantContext is { IsEnabled: true, Memberships.Count: > 0 })
        {
            __builder.OpenElement(0, "div");
            // Class is appended after a space, so with no Class the attribute is the base class
            // plus a trailing space.
            __builder.AddAttribute(1, "class", "sx-tenant-switcher " + Class);
            __builder.AddAttribute(2, "style", Style);
            
            if (TenantContext.Memberships.Count == 1)
            {
                // Single tenant - just show logo and name
                __builder.OpenElement(3, "div");
                __builder.AddAttribute(4, "class", "sx-tenant-switcher-single");
                
                // The logo needs both ShowLogo and a non-null logo URL for the current tenant; the
                // name falls back from DisplayName to Name.
                if (ShowLogo && TenantContext.CurrentTenant?.LogoUrl != null)
                {
                    __builder.OpenElement(5, "img");
                    __builder.AddAttribute(6, "src", TenantContext.CurrentTenant.LogoUrl);
                    __builder.AddAttribute(7, "alt", TenantContext.CurrentTenant.DisplayName);
                    __builder.AddAttribute(8, "class", "sx-tenant-switcher-logo");
                    __builder.CloseElement();
                }
                
                __builder.OpenElement(9, "span");
                __builder.AddAttribute(10, "class", "sx-tenant-switcher-name");
                __builder.AddContent(11, TenantContext.CurrentTenant?.DisplayName ?? TenantContext.CurrentTenant?.Name);
                __builder.CloseElement();
                
                __builder.CloseElement();
            }
            else
            {
                // Multiple tenants - show dropdown
                __builder.OpenComponent<SxSelect<string>>(12);
                __builder.AddComponentParameter(13, "Options", GetTenantOptions());
                // The select works on names, not ids: Value is the current tenant's DisplayName or
                // Name, which matches the strings GetTenantOptions builds.
                __builder.AddComponentParameter(14, "Value", TenantContext.CurrentTenant?.DisplayName ?? TenantContext.CurrentTenant?.Name);
                __builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleTenantChange));
                __builder.AddComponentParameter(16, "Placeholder", "Select organization");
                __builder.AddComponentParameter(17, "Size", Size);
                __builder.AddComponentParameter(18, "Class", "sx-tenant-switcher-select");
                __builder.CloseComponent();
            }
            
            __builder.CloseElement();
        }
    }

    private List<string> GetTenantOptions()
    {
        if (TenantContext == null) return new List<string>();

        return TenantContext.Memberships
            .Select(m => m.Tenant.DisplayName ?? m.Tenant.Name)
            .ToList();
    }

    private async Task HandleTenantChange(string displayName)
    {
        if (TenantContext == null || string.IsNullOrEmpty(displayName)) return;

        // Memberships are matched by the same DisplayName-or-Name string; if two tenants share a
        // name, the first membership wins.
        var membership = TenantContext.Memberships
            .FirstOrDefault(m => (m.Tenant.DisplayName ?? m.Tenant.Name) == displayName);

        // Choosing the tenant that is already current does nothing, so OnTenantChanged fires only
        // after a switch has completed.
        if (membership != null && membership.Tenant.TenantId != TenantContext.CurrentTenantId)
        {
            await TenantContext.SwitchTenantAsync(membership.Tenant.TenantId);
            await OnTenantChanged.InvokeAsync(membership.Tenant.TenantId);
        }
    }
}
