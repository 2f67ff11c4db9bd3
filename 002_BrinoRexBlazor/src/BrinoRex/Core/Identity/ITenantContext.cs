namespace BrinoRex.Core.Identity;

/// <summary>A tenant the user can work in.</summary>
public sealed class TenantInfo
{
    public string TenantId { get; init; } = "";
    public string Name { get; init; } = "";
    public string? DisplayName { get; init; }
    public string? LogoUrl { get; init; }
}

/// <summary>The user's membership in one tenant.</summary>
public sealed class TenantMembership
{
    public TenantInfo Tenant { get; init; } = new();
    public IReadOnlyList<string> Roles { get; init; } = Array.Empty<string>();
}

/// <summary>The tenants the current user belongs to and the one they work in.</summary>
public interface ITenantContext
{
    bool IsEnabled { get; }
    IReadOnlyList<TenantMembership> Memberships { get; }
    string? CurrentTenantId { get; }
    TenantInfo? CurrentTenant { get; }
    Task SwitchTenantAsync(string tenantId);
}

/// <summary>
/// Tenant context over a fixed list of memberships; multi-tenancy is enabled once there is at least one.
/// </summary>
public sealed class TenantContext : ITenantContext
{
    private readonly List<TenantMembership> _memberships;

    public TenantContext(IEnumerable<TenantMembership> memberships, string? currentTenantId = null)
    {
        _memberships = memberships.ToList();
        CurrentTenantId = currentTenantId ?? _memberships.FirstOrDefault()?.Tenant.TenantId;
    }

    public bool IsEnabled => _memberships.Count > 0;
    public IReadOnlyList<TenantMembership> Memberships => _memberships;
    public string? CurrentTenantId { get; private set; }
    public TenantInfo? CurrentTenant => _memberships.FirstOrDefault(m => m.Tenant.TenantId == CurrentTenantId)?.Tenant;

    public event Action? TenantChanged;

    /// <summary>Switches to a tenant the user is a member of; an unknown tenant id throws.</summary>
    public Task SwitchTenantAsync(string tenantId)
    {
        if (_memberships.All(m => m.Tenant.TenantId != tenantId))
            throw new InvalidOperationException($"Not a member of tenant '{tenantId}'.");
        if (CurrentTenantId != tenantId)
        {
            CurrentTenantId = tenantId;
            TenantChanged?.Invoke();
        }
        return Task.CompletedTask;
    }
}
