/*
 * Declares SxQueryBuilder as an SxDataFilter subclass that adds nothing, plus settable descriptors
 * for filter fields, rules, nested rule groups and lookup grid columns.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Models;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Blazor.Components;

public class SxQueryBuilder : SxDataFilter
{
}

public sealed class SxDataFilterField
{
    public string Key { get; set; } = "";

    public string Label { get; set; } = "";

    public SxDataFilterFieldType Type { get; set; }

    /// <summary>
    /// Left null when no operator list is given.
    /// </summary>
    public IReadOnlyList<SxDataFilterOperator>? Operators { get; set; }
}

public sealed class SxDataFilterRule
{
    /// <summary>
    /// Each new rule gets a random identifier.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string? FieldKey { get; set; }

    public SxDataFilterOperator Operator { get; set; } = SxDataFilterOperator.Contains;

    public string? Value { get; set; }

    public string? SecondValue { get; set; }
}

public sealed class SxDataFilterGroup
{
    public SxDataFilterLogic Logic { get; set; }

    /// <summary>
    /// Both lists start empty, and Groups nests further groups to any depth.
    /// </summary>
    public List<SxDataFilterRule> Rules { get; set; } = new();

    public List<SxDataFilterGroup> Groups { get; set; } = new();
}

public sealed class SxLookupGridColumn
{
    public string Key { get; set; } = "";

    public string Header { get; set; } = "";

    public string? Width { get; set; }
}
