namespace BrinoRex.Blazor.Services
{
    /// <summary>
    /// Presentation target for a host-owned SX global page.
    /// </summary>
    public enum GlobalPagePresentation
    {
        Page,
        Dialog,
    }

    /// <summary>
    /// Host-registered guard for transitions away from a global page.
    /// </summary>
    public delegate ValueTask<bool> GlobalPageTransitionHandler(
        GlobalPageTransitionContext context,
        CancellationToken cancellationToken);
}
