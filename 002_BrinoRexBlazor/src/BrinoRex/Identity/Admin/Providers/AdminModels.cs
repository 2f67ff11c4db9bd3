namespace BrinoRex.Identity.Admin.Providers;

/// <summary>A user as every admin provider reports it, whatever the server behind it.</summary>
public class AdminUser
{
    public string Id { get; set; } = "";
    public string? Username { get; set; }
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public bool Enabled { get; set; } = true;
    public bool EmailVerified { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public Dictionary<string, List<string>>? Attributes { get; set; }
    /// <summary>Names of the realm roles the user holds.</summary>
    public List<string>? Roles { get; set; }
}

/// <summary>A role as every admin provider reports it.</summary>
public class AdminRole
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool IsComposite { get; set; }
    public bool IsClientRole { get; set; }
    /// <summary>For a client role, the client's public client id.</summary>
    public string? ClientId { get; set; }
    /// <summary>A role the server creates and needs itself; it is not edited or deleted.</summary>
    public bool IsSystem { get; set; }
}

/// <summary>Filter and page of a user search. <see cref="Page"/> is zero-based.</summary>
public class UserQuery
{
    public string? Search { get; set; }
    public string? Username { get; set; }
    public string? Email { get; set; }
    public bool? Enabled { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; } = 20;
}

/// <summary>One page of results and the total across all pages.</summary>
public class PagedResult<T>
{
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
}
