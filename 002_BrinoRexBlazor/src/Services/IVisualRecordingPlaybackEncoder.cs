using BrinoRex.Core.Services.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Blazor.Services
{
    /// <summary>
    /// Converts recorded frame sequences into a playback shot.
    /// </summary>
    public interface IVisualRecordingPlaybackEncoder
    {
        /// <summary>
        /// Gets whether this encoder can write an MP4 file.
        /// </summary>
        bool SupportsMp4 { get; }

        /// <summary>
        /// Writes an MP4 playback file when supported.
        /// </summary>
        Task<VisualRecordingPlaybackFile> TryWriteMp4Async(
            IReadOnlyList<VisualRecordingFrameInfo> frames,
            int frameRate,
            string outputPath,
            CancellationToken cancellationToken = default);
    }
}
