/*
 * Lists scheduler views with pinned values 0 to 4, where Day is the default.
 */
namespace BrinoRex.Blazor.Components
{
    public enum SxSchedulerView
    {
        Day = 0,
        Week = 1,
        WorkWeek = 2,
        Month = 3,
        Agenda = 4
    }
}
