/*
 * Describes a written playback file and provides an encoder that reports no MP4 support and
 * returns null for every write request, ignoring the frames, frame rate and output path.
 */
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

public sealed record VisualRecordingPlaybackFile(
    string FilePath,
    string ContentType,
    long SizeBytes,
    string Format);

public sealed class NullVisualRecordingPlaybackEncoder : IVisualRecordingPlaybackEncoder
{
    public bool SupportsMp4 => false;

    public Task<VisualRecordingPlaybackFile?> TryWriteMp4Async(
        IReadOnlyList<VisualRecordingFrameInfo> frames,
        int frameRate,
        string outputPath,
        CancellationToken cancellationToken = default)
        => Task.FromResult<VisualRecordingPlaybackFile?>(null);
}
