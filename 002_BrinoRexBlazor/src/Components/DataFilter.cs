/*
 * Defines the filter vocabulary: field kinds, how conditions combine, and comparison operators.
 * Each member has an explicit number, so values stay fixed even if members are reordered.
 */
namespace BrinoRex.Blazor.Components
{
    public enum SxDataFilterFieldType
    {
        Text = 0,
        Number = 1,
        Date = 2,
        Boolean = 3
    }

    public enum SxDataFilterLogic
    {
        And = 0,
        Or = 1
    }

    public enum SxDataFilterOperator
    {
        Equals = 0,
        NotEquals = 1,
        Contains = 2,
        StartsWith = 3,
        EndsWith = 4,
        GreaterThan = 5,
        GreaterThanOrEqual = 6,
        LessThan = 7,
        LessThanOrEqual = 8,
        Between = 9,
        IsEmpty = 10,
        IsNotEmpty = 11
    }
}
