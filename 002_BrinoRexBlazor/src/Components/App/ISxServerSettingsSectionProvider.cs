using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components.App
{
    /// <summary>
    /// Contract for server-settings placeholder sections. Concrete application features
    /// render their existing panels through this fragment.
    /// </summary>
    public interface ISxServerSettingsSectionProvider
    {
        /// <summary>
        /// Sections are ordered by this value.
        /// </summary>
        int Order { get; }
        RenderFragment Render();
    }
}
