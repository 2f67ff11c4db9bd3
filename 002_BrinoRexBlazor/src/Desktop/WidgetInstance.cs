using System;
using System.Collections.Generic;

namespace BrinoRex.Blazor.Desktop;

/// <summary>
/// One widget placed on a desktop page: which definition it shows, at what size and in which
/// grid cell. Column/Row of -1 mean "not placed yet" (the packer finds a free cell).
/// </summary>
public sealed class WidgetInstance
{
    public string InstanceId { get; set; } = Guid.NewGuid().ToString("N");

    public string DefinitionId { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public WidgetSize Size { get; set; } = WidgetSize.Small;

    public int Column { get; set; } = -1;

    public int Row { get; set; } = -1;

    public WidgetPreviewPolicy? PreviewPolicyOverride { get; set; }

    public Dictionary<string, string>? Settings { get; set; }
}

/// <summary>What a widget's render fragments receive about the instance they draw.</summary>
public sealed record WidgetInstanceContext(
    string InstanceId,
    WidgetSize Size,
    IReadOnlyDictionary<string, string>? Settings = null,
    bool IsPreview = false);

/// <summary>Grid cells a widget covers.</summary>
public readonly record struct WidgetSpan(int Columns, int Rows);

/// <summary>Maps the widget size classes to grid spans and back.</summary>
public static class WidgetSizeExtensions
{
    public static WidgetSpan ToSpan(this WidgetSize size) => size switch
    {
        WidgetSize.Small => new WidgetSpan(1, 1),
        WidgetSize.Wide => new WidgetSpan(2, 1),
        WidgetSize.Tall => new WidgetSpan(1, 2),
        WidgetSize.Large => new WidgetSpan(2, 2),
        WidgetSize.WideLarge => new WidgetSpan(3, 2),
        WidgetSize.TallLarge => new WidgetSpan(2, 3),
        WidgetSize.ExtraLarge => new WidgetSpan(3, 3),
        WidgetSize.WideStrip => new WidgetSpan(3, 1),
        WidgetSize.TallStrip => new WidgetSpan(1, 3),
        _ => new WidgetSpan(1, 1),
    };

    /// <summary>The size whose span is exactly columns x rows, or null when no size class has it.</summary>
    public static WidgetSize? FromSpan(int columns, int rows)
    {
        foreach (var size in Enum.GetValues<WidgetSize>())
        {
            var span = size.ToSpan();
            if (span.Columns == columns && span.Rows == rows)
            {
                return size;
            }
        }

        return null;
    }

    /// <summary>The span of the size with its width limited to the grid's column count (at least one).</summary>
    public static WidgetSpan ClampTo(this WidgetSize size, int columns)
    {
        var span = size.ToSpan();
        return span with { Columns = Math.Min(span.Columns, Math.Max(1, columns)) };
    }

    /// <summary>The size with columns and rows swapped (Wide becomes Tall …); square sizes stay.</summary>
    public static WidgetSize Rotate(this WidgetSize size)
    {
        var span = size.ToSpan();
        return FromSpan(span.Rows, span.Columns) ?? size;
    }
}
