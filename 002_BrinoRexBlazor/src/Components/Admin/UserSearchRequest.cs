namespace BrinoRex.Blazor.Components.Admin;

/// <summary>A page of the admin user list: filters plus the zero-based row offset and page size.</summary>
public class UserSearchRequest
{
    public string? Search { get; set; }
    public string? Username { get; set; }
    public string? Email { get; set; }
    public bool? Enabled { get; set; }
    public int First { get; set; }
    public int Max { get; set; } = 20;
}
