namespace BrinoRex.Blazor.Components.Admin;

/// <summary>A realm or client role as the admin user dialogs offer it.</summary>
public class AdminRole
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool Composite { get; set; }
    public bool ClientRole { get; set; }
    /// <summary>The client a client role belongs to.</summary>
    public string? ContainerId { get; set; }
}
