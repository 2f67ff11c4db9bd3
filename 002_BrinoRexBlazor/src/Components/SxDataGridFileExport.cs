namespace BrinoRex.Blazor.Components;

/// <summary>
/// A file produced by a data grid export: its normalized file name, MIME content type and text content.
/// </summary>
public sealed record SxDataGridFileExport(string FileName, string ContentType, string Content);
