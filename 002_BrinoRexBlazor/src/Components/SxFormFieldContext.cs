namespace BrinoRex.Blazor.Components;

/// <summary>
/// The ids and state an SxFormField hands to its control: the control puts ControlId on its input
/// and points aria-labelledby / aria-describedby at LabelId / DescribedBy. An id is null when its
/// element is not rendered.
/// </summary>
public sealed record SxFormFieldContext(
    string ControlId,
    string? LabelId,
    string? DescriptionId,
    string? ErrorId,
    string? DescribedBy,
    bool Invalid,
    bool Required,
    string? Label);
