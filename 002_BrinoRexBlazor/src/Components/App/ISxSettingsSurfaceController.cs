namespace BrinoRex.Blazor.Components.App
{
    /// <summary>
    /// Server-settings modal coordination. Placeholder host content delegates back-navigation
    /// and the selected group through this contract instead of a concrete layout type.
    /// </summary>
    public interface ISxSettingsSurfaceController
    {
        bool IsNarrowMode { get; }

        bool IsOverviewSelected { get; }

        /// <summary>
        /// Returns whether the reset to the overview took place.
        /// </summary>
        System.Threading.Tasks.Task<bool> TryResetToOverviewAsync();

        void SelectGroup(string id);
    }
}
