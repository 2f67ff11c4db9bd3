namespace BrinoRex.Core;

/// <summary>The look the UI is drawn in.</summary>
public enum UIDesignStyle
{
    Cupertino,
    Fluent,
    Classic,
    Futuristic,
}
