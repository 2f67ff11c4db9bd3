namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>A capture mode ("appWindow", "systemWindow") and whether this host can use it, with why.</summary>
public sealed record VisualCaptureModeInfo(string Mode, string DisplayName, bool IsAvailable, string? Description = null);

/// <summary>A window a capture mode can record.</summary>
public sealed record DiagnosticsWindowInfo(string Id, string Title, bool IsActive, string Mode);

/// <summary>One recorded frame image and when it was taken.</summary>
public sealed record VisualRecordingFrameInfo(string FilePath, DateTimeOffset Timestamp);
