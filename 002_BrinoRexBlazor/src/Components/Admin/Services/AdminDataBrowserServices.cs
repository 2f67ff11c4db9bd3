namespace BrinoRex.Blazor.Components.Admin.Services;

/// <summary>
/// The admin data service the data browser page is given. The page takes its namespaces, tables and
/// rows as parameters from its host; the service only has to be there for the page to be created.
/// </summary>
public interface IAdminUserService2
{
}

/// <summary>Marker type for the admin screens' string localizer (IStringLocalizer&lt;AdminResources&gt;).</summary>
public sealed class AdminResources
{
}
