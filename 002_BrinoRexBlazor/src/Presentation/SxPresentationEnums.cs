/*
 * Defines classification enums for adaptive view mode, agent prompt and bulk-action kinds, and the
 * device class, host kind, input kind and orientation. The four descriptive enums for device,
 * host, input and orientation each start with Unknown, so an unset value reads as Unknown rather
 * than as a real device or host.
 */
namespace BrinoRex.Blazor.Presentation
{
    public enum SxAdaptiveViewMode
    {
        Auto,

        All,

        Named
    }

    public enum SxAgentChoicePromptKind
    {
        QuickReply,

        MultipleChoice
    }

    public enum SxAgentConversationBulkAction
    {
        Archive,

        Delete
    }

    public enum SxPresentationDeviceClass
    {
        Unknown,

        Phone,

        Tablet,

        Desktop,

        LargeScreen,

        Embedded
    }

    public enum SxPresentationHostKind
    {
        Unknown,

        Blazor,

        MauiBlazor,

        MauiNative,

        Native,

        Skia,

        Web
    }

    public enum SxPresentationInputKind
    {
        Unknown,

        Touch,

        Mouse,

        Keyboard,

        Pen,

        Mixed
    }

    public enum SxPresentationOrientation
    {
        Unknown,

        Portrait,

        Landscape
    }
}
