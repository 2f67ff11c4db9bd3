/*
 * Turns a list of captured frame image files into an MP4 file through the Windows media pipeline.
 * TryWriteMp4Async decodes the first frame to fix the video size and builds timed samples from the
 * gaps between frame timestamps. It then feeds those samples through a MediaStreamSource into a
 * MediaTranscoder that uses an MP4 profile. Each image is decoded only when the transcoder asks
 * for it, and a frame that cannot be decoded at the first frame's size ends the stream at that
 * point. Empty input, an unusable first frame, a pipeline that cannot transcode, or an empty
 * output file all give null.
 */
using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Windows encoder using media source, the platform encoding, and transcoding pipelines.
/// </summary>
public sealed class WindowsVisualRecordingPlaybackEncoder : IVisualRecordingPlaybackEncoder
{
    public bool SupportsMp4 => true;

    public async Task<VisualRecordingPlaybackFile?> TryWriteMp4Async(
        IReadOnlyList<VisualRecordingFrameInfo> frames,
        int frameRate,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        if (frames.Count == 0)
        {
            return null;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? ".");
        if (File.Exists(outputPath))
        {
            File.Delete(outputPath);
        }

        // The first frame is decoded without an expected size, so its dimensions become the size
        // every later frame must match.
        var firstFrame = await DecodeFrameAsync(frames[0].FilePath, null, null, cancellationToken).ConfigureAwait(false);
        if (firstFrame is null)
        {
            return null;
        }

        var width = firstFrame.Width;
        var height = firstFrame.Height;

        if (width <= 0 || height <= 0)
        {
            return null;
        }

        var samples = new List<WindowsVideoSample>
        {
            new(frames[0], TimeSpan.Zero, FrameDuration(frameRate))
        };

        // previousOriginal is never advanced, so each gap is measured from the first frame and
        // recorded is an absolute offset into the video.
        var previousOriginal = frames[0].Timestamp;
        var previousRecorded = TimeSpan.Zero;
        for (var index = 1; index < frames.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var gap = frames[index].Timestamp - previousOriginal;
            var recorded = TimeSpan.FromSeconds(Math.Max(0d, gap.TotalSeconds));
            // Keeps timestamps strictly increasing. A duplicate or earlier timestamp is placed one
            // frame duration after the previous sample. For example, at 10 fps with frames at 0,
            // 0.25 and 0.25 seconds, the offsets become 0, 0.25 and 0.35.
            if (recorded <= previousRecorded)
            {
                recorded = previousRecorded + FrameDuration(frameRate);
            }

            // Stretches the previous sample so it lasts exactly until this one starts. Only the
            // last sample keeps the default one-frame duration; in the example above the durations
            // are 0.25, 0.1 and 0.1.
            samples[samples.Count - 1] = samples[^1] with { Duration = recorded - previousRecorded };
            samples.Add(new(frames[index], recorded, FrameDuration(frameRate)));
            previousRecorded = recorded;
        }

        if (samples.Count == 0)
        {
            return null;
        }

        var outputFile = await CreateOutputFileAsync(outputPath).ConfigureAwait(false);
        using var outputStream = await outputFile.OpenAsync(FileAccessMode.ReadWrite);
        var source = CreateMediaStreamSource(samples, width, height, frameRate, cancellationToken);
        var profile = CreateEncodingProfile(width, height, frameRate);

        var transcoder = new MediaTranscoder()
        {
            HardwareAccelerationEnabled = true
        };

        // Preparing the transcode checks that the source, stream and profile can be combined
        // before any frame is requested.
        PrepareTranscodeResult prepareResult = await transcoder
            .PrepareMediaStreamSourceTranscodeAsync(source, outputStream, profile);
        if (!prepareResult.CanTranscode)
        {
            return null;
        }

        await prepareResult.TranscodeAsync();
        // Cancellation during transcoding only makes pending frame decodes throw, which ends the
        // stream early. The token is checked again here so a cancelled run throws instead of
        // reporting the shortened file.
        cancellationToken.ThrowIfCancellationRequested();

        var fileInfo = new FileInfo(outputPath);
        if (!fileInfo.Exists || fileInfo.Length == 0)
        {
            return null;
        }

        return new VisualRecordingPlaybackFile(fileInfo.FullName, "video/mp4", fileInfo.Length, "mp4");
    }

	    private static MediaStreamSource CreateMediaStreamSource(
	        IReadOnlyList<WindowsVideoSample> samples,
	        int width,
	        int height,
	        int frameRate,
	        CancellationToken cancellationToken)
	    {
	        // Declares uncompressed BGRA input, matching the 4-bytes-per-pixel buffers that
	        // DecodeFrameAsync produces.
	        var videoProperties = VideoEncodingProperties.CreateUncompressed(
	            MediaEncodingSubtypes.Bgra8,
	            (uint)width,
	            (uint)height);
	        videoProperties.FrameRate.Numerator = (uint)Math.Max(1, frameRate);
	        videoProperties.FrameRate.Denominator = 1;
	        videoProperties.Bitrate = (uint)EstimateBitRate(width, height, frameRate);

	        // Samples are handed out strictly in list order by index, so seeking is turned off and
	        // the total duration is taken from the end of the last sample.
	        var source = new MediaStreamSource(new VideoStreamDescriptor(videoProperties))
	        {
	            BufferTime = TimeSpan.Zero,
	            Duration = samples[^1].Timestamp + samples[^1].Duration,
	            CanSeek = false
	        };

	        var sampleIndex = 0;
	        // The lock makes each index be claimed by exactly one request, even if sample requests
	        // overlap.
	        var gate = new object();

        source.SampleRequested += async (_, args) =>
        {
            WindowsVideoSample frame;
            lock (gate)
            {
                if (sampleIndex >= samples.Count)
                {
                    // A null sample tells the transcoder the stream has ended.
                    args.Request.Sample = null;
                    return;
                }

                frame = samples[sampleIndex++];
            }

            // The deferral keeps the request open while the frame decodes asynchronously. It is
            // completed in finally so a request is never left pending, even after a failure.
            var deferral = args.Request.GetDeferral();
	            try
	            {
	                var decoded = await DecodeFrameAsync(frame.Frame.FilePath, width, height, cancellationToken)
	                    .ConfigureAwait(false);
	                if (decoded is null)
	                {
	                    args.Request.Sample = null;
	                    return;
	                }

	                var streamSample = MediaStreamSample.CreateFromBuffer(decoded.Buffer, frame.Timestamp);
	                streamSample.Duration = frame.Duration;
	                args.Request.Sample = streamSample;
	            }
	            catch (Exception)
	            {
	                // A frame that fails to load, or a cancelled run, ends the stream at that point.
	                args.Request.Sample = null;
	            }
	            finally
	            {
	                deferral.Complete();
	            }
	        };

        return source;
    }

    private static MediaEncodingProfile CreateEncodingProfile(int width, int height, int frameRate)
    {
        // Starts from the automatic MP4 preset, then overrides size, frame rate and bitrate so
        // they match the source stream.
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Auto);
        profile.Video.Width = (uint)width;
        profile.Video.Height = (uint)height;
        profile.Video.FrameRate.Numerator = (uint)Math.Max(1, frameRate);
        profile.Video.FrameRate.Denominator = 1u;
        profile.Video.Bitrate = (uint)EstimateBitRate(width, height, frameRate);
        return profile;
    }

    private static async Task<DecodedWindowsFrame?> DecodeFrameAsync(
        string path,
        int? expectedWidth,
        int? expectedHeight,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var file = await StorageFile.GetFileFromPathAsync(path);
        using var stream = await file.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied);
        if (bitmap is null)
        {
            return null;
        }

        // A frame whose size differs from the first frame cannot fit the declared stream, so it is
        // rejected with null.
        if ((expectedWidth.HasValue && bitmap.PixelWidth != expectedWidth.Value)
            || (expectedHeight.HasValue && bitmap.PixelHeight != expectedHeight.Value))
        {
            return null;
        }

        // Bgra8 uses 4 bytes per pixel, so 1920x1080 needs 8,294,400 bytes. The checked cast
        // throws if the size overflows.
        var buffer = new Windows.Storage.Streams.Buffer(checked((uint)(bitmap.PixelWidth * bitmap.PixelHeight * 4)));
        bitmap.CopyToBuffer(buffer);
        return new DecodedWindowsFrame(buffer, bitmap.PixelWidth, bitmap.PixelHeight);
    }

    /// <summary>
    /// Replaces any file already at the path, which the transcoder then writes into.
    /// </summary>
    private static async Task<StorageFile> CreateOutputFileAsync(string outputPath)
    {
        var folderPath = Path.GetDirectoryName(outputPath) ?? ".";
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetFullPath(folderPath));
        return await folder.CreateFileAsync(Path.GetFileName(outputPath), CreationCollisionOption.ReplaceExisting);
    }

    /// <summary>
    /// A frame rate of zero or less is treated as 1, giving one second per frame.
    /// </summary>
    private static TimeSpan FrameDuration(int frameRate)
        => TimeSpan.FromSeconds(1.0 / Math.Max(1, frameRate));

    /// <summary>
    /// Estimates two bits per pixel per frame, with fps capped at 30 and the result clamped to a
    /// range. For example, 640x480 at 30 fps gives 18,432,000, which is clamped down to 8,000,000.
    /// 160x120 at 10 fps gives 384,000, which is raised to 600,000.
    /// </summary>
    private static int EstimateBitRate(int width, int height, int frameRate)
    {
        var pixels = Math.Max(1, width * height);
        var fps = Math.Clamp(frameRate, 1, 30);
        return Math.Clamp(pixels * fps * 2, 600_000, 8_000_000);
    }

	    private sealed record DecodedWindowsFrame(IBuffer Buffer, int Width, int Height);

	    /// <summary>
	    /// Timestamp is the offset from the first frame, and Duration is the time until the next
	    /// sample starts.
	    /// </summary>
	    private sealed record WindowsVideoSample(
	        VisualRecordingFrameInfo Frame,
	        TimeSpan Timestamp,
	        TimeSpan Duration);
}
