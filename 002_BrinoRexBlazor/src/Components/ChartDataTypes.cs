namespace BrinoRex.Blazor.Components;

/// <summary>A node of <see cref="SxGraphChart"/>; links refer to it by Name.</summary>
public class GraphNode
{
    public string Name { get; set; } = string.Empty;
    public double? X { get; set; }
    public double? Y { get; set; }
    public int? Size { get; set; }
    public int? Category { get; set; }
}

/// <summary>An edge of <see cref="SxGraphChart"/> between two node names.</summary>
public class GraphLink
{
    public string Source { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public double? Value { get; set; }
}

/// <summary>A node of <see cref="SxSankeyChart"/>.</summary>
public class SankeyNode
{
    public string Name { get; set; } = string.Empty;
    public int? Depth { get; set; }
}

/// <summary>A flow of <see cref="SxSankeyChart"/> from one node name to another.</summary>
public class SankeyLink
{
    public string Source { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public double Value { get; set; }
}

/// <summary>A vertical axis of <see cref="SxParallelChart"/>.</summary>
public class ParallelAxis
{
    public int? Dim { get; set; }
    public string Name { get; set; } = string.Empty;
    public double? Min { get; set; }
    public double? Max { get; set; }
}

/// <summary>A spoke of <see cref="SxRadarChart"/> with its maximum value.</summary>
public class RadarIndicator
{
    public string Name { get; set; } = string.Empty;
    public double Max { get; set; }
}
