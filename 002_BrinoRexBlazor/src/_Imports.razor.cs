/*
 * Declares an _Imports class whose Execute method has an empty body.
 */
namespace BrinoRex.Blazor;

public class _Imports
{
    protected void Execute()
    {
    }
}
