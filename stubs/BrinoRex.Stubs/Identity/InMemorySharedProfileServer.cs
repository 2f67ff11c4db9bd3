// Stand-in for the shared-profile API server that keeps each user's profile across BrinoRex apps.
// Profiles live in memory; patches change them and bump their version.
using BrinoRex.Identity;
using BrinoRex.Identity.Admin;

namespace BrinoRex.Stubs.Identity;

public sealed class InMemorySharedProfileServer : ISharedProfileAdminService
{
    private readonly Dictionary<string, SharedProfile> _profiles = new();
    private readonly object _gate = new();

    public event Action? ProfilesChanged;

    /// <summary>Stores a profile as a user's app would when it first syncs.</summary>
    public void Put(SharedProfile profile)
    {
        lock (_gate) _profiles[profile.UserId] = profile;
        ProfilesChanged?.Invoke();
    }

    public Task<List<SharedProfile>> GetAllProfilesAsync()
    {
        lock (_gate)
            return Task.FromResult(_profiles.Values.OrderBy(p => p.UserId).Select(Copy).ToList());
    }

    public Task PatchProfileAsync(string userId, IDictionary<string, object?> updates)
    {
        lock (_gate)
        {
            if (!_profiles.TryGetValue(userId, out var p)) throw new KeyNotFoundException($"No profile for user '{userId}'.");
            foreach (var (key, value) in updates)
            {
                var text = value?.ToString();
                switch (key)
                {
                    case "displayName": p.DisplayName = text; break;
                    case "avatarUrl": p.AvatarUrl = text; break;
                    case "preferredLanguage": p.PreferredLanguage = text; break;
                    case "themePreference": p.ThemePreference = text; break;
                    case "timezone": p.Timezone = text; break;
                    default: throw new ArgumentException($"Unknown profile field '{key}'.");
                }
            }
            p.Version++;
            p.UpdatedAt = DateTime.UtcNow;
        }
        ProfilesChanged?.Invoke();
        return Task.CompletedTask;
    }

    public Task DeleteProfileAsync(string userId)
    {
        bool removed;
        lock (_gate) removed = _profiles.Remove(userId);
        if (!removed) throw new KeyNotFoundException($"No profile for user '{userId}'.");
        ProfilesChanged?.Invoke();
        return Task.CompletedTask;
    }

    private static SharedProfile Copy(SharedProfile p) => new()
    {
        UserId = p.UserId, DisplayName = p.DisplayName, AvatarUrl = p.AvatarUrl, PreferredLanguage = p.PreferredLanguage,
        ThemePreference = p.ThemePreference, Timezone = p.Timezone, UpdatedAt = p.UpdatedAt, Version = p.Version
    };
}
