namespace BrinoRex.Blazor.Services;

/// <summary>Edge insets (CSS pixels) for the visible device surface.</summary>
public readonly record struct SafeAreaInsets(double Top, double Right, double Bottom, double Left)
{
    /// <summary>Zero insets for adaptive (full-browser) mode.</summary>
    public static readonly SafeAreaInsets Zero = new(0, 0, 0, 0);

    /// <summary>True when all edges are zero.</summary>
    public bool IsEmpty => Top <= 0 && Right <= 0 && Bottom <= 0 && Left <= 0;
}
