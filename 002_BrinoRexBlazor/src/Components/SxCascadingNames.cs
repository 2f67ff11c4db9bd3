/*
 * Holds string keys for cascading values; both sides must use the same constant, because a
 * mismatched string is not caught at compile time.
 */
namespace BrinoRex.Blazor.Components
{
    internal static class SxCascadingNames
    {
        public const string ForceExpandedNavigation = "SxAppShell.ForceExpandedNavigation";

        public const string ShellNavigation = "SxAppShell.ShellNavigation";

        public const string SettingsSelectedGroupId = "SxSettings.SelectedGroupId";

        public const string SettingsIsNarrow = "SxSettings.IsNarrow";
    }
}
