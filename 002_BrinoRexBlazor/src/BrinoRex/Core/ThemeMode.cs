namespace BrinoRex.Core;

/// <summary>
/// Colour mode of the UI. Stored as its number in the theme cookie.
/// </summary>
public enum ThemeMode
{
    Light = 0,
    Dark = 1,
    /// <summary>Follows the operating system's light/dark setting.</summary>
    System = 2,
    /// <summary>Neutral tones are generated from the user's background colour.</summary>
    Custom = 3,
    /// <summary>Same as <see cref="System"/>; the default before the user picks a mode.</summary>
    Auto = System,
}

/// <summary>
/// Visual design language applied through the <c>data-design-style</c> attribute.
/// </summary>
public enum UIDesignStyle
{
    Cupertino = 0,
    Fluent = 1,
    Classic = 2,
    Futuristic = 3,
}

/// <summary>
/// Surface style number stored in the theme cookie's <c>designStyle</c> field.
/// </summary>
public enum DesignStyle
{
    Ambient = 0,
    Pebble = 1,
}
