/*
 * Turns a list of recorded frame image files into an H.264 MP4 using AVAssetWriter. The first
 * frame whose file loads as an image fixes the video's width and height. Each frame is then
 * decoded, drawn into a BGRA pixel buffer of that size, and appended with a presentation time
 * taken from its timestamp relative to the first frame. An empty list, a setup failure, a failed
 * writer or a zero-length output file yields null instead of a playback file.
 */
using CoreGraphics;
using CoreMedia;
using CoreVideo;
using Foundation;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// AVAssetWriter-backed MP4 playback-video encoder for Apple platforms
/// (Mac Catalyst, iOS, iPadOS, visionOS).
/// </summary>
public sealed class AppleVisualRecordingPlaybackEncoder : IVisualRecordingPlaybackEncoder
{
    // AVAssetWriterInput timescale uses CMTime.TimeScale — pick a value
    // that divides typical frame rates cleanly so PTS rounding does not
    // accumulate into a noticeable drift across a 30-second clip.
    private const int TimeScale = 600;

    public bool SupportsMp4 => true;

    public async Task<VisualRecordingPlaybackFile?> TryWriteMp4Async(
        IReadOnlyList<VisualRecordingFrameInfo> frames,
        int frameRate,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        // An empty frame list returns null before any directory or file is touched.
        if (frames.Count == 0)
        {
            return null;
        }

        // Any existing file at the path is deleted first, because AVAssetWriter will not write
        // over an existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? ".");
        if (File.Exists(outputPath))
        {
            File.Delete(outputPath);
        }

        // This image only supplies the dimensions. It is disposed when the method ends, and the
        // same frame is decoded again inside the loop.
        using var firstImage = LoadFirstReadableImage(frames);
        using var firstCgImage = firstImage?.CGImage;
        if (firstCgImage is null)
        {
            return null;
        }

        // Every frame is drawn into this size, so a frame with different dimensions is scaled to
        // fill it.
        var width = (int)firstCgImage.Width;
        var height = (int)firstCgImage.Height;
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        var writer = CreateWriter(outputPath);
        if (writer is null)
        {
            return null;
        }

        using (writer)
        using (var input = CreateInput(width, height, frameRate))
        using (var adaptor = new AVFoundation.AVAssetWriterInputPixelBufferAdaptor(input, CreatePixelBufferAttributes(width, height)))
        {
            writer.AddInput(input);
            // If StartWriting fails, the using blocks dispose the writer, the input and the
            // adaptor before null is returned.
            if (!writer.StartWriting())
            {
                return null;
            }

            // The session starts at zero, matching the first frame's presentation time.
            writer.StartSessionAtSourceTime(CMTime.Zero);

            // Frames arrive at non-uniform wall-clock intervals from the
            // recorder, so we stamp PTS from the timestamps rather than
            // assuming a fixed cadence. The first frame lands at zero.
            var firstTimestamp = frames[0].Timestamp;
            // Starting at -1 ensures the first frame, at 0 seconds, is never nudged.
            double lastPresentationSeconds = -1.0;

            foreach (var frame in frames)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Polling every 5 ms waits until the input accepts more data, and the delay
                // honours cancellation.
                while (!input.ReadyForMoreMediaData)
                {
                    await Task.Delay(5, cancellationToken).ConfigureAwait(false);
                }

                using var image = UIKit.UIImage.FromFile(frame.FilePath);
                using var cgImage = image?.CGImage;
                if (cgImage is null)
                {
                    // Unreadable frames are skipped without advancing lastPresentationSeconds, so
                    // the next readable frame keeps its own timestamp.
                    continue;
                }

                using var pixelBuffer = CreatePixelBuffer(cgImage, width, height);
                if (pixelBuffer is null)
                {
                    continue;
                }

                // Frames stamped before the first frame clamp to zero. At frameRate 30, timestamps
                // of 0.000, 0.000 and 0.050 s become 0, 0.0333 and 0.05 s; had the third been
                // 0.020 s, it would be nudged to 0.0667 s.
                var presentationSeconds = Math.Max(0, (frame.Timestamp - firstTimestamp).TotalSeconds);
                if (presentationSeconds <= lastPresentationSeconds)
                {
                    // Two frames can share a timestamp; nudge the second
                    // forward by one frame interval so AVAssetWriter accepts
                    // them as separate samples.
                    presentationSeconds = lastPresentationSeconds + (1.0 / Math.Max(1, frameRate));
                }

                // Seconds are rounded to ticks of 1/600 s; for example, 0.0333 s becomes 20 ticks.
                var presentationTime = CMTime.FromSeconds(presentationSeconds, TimeScale);
                if (!adaptor.AppendPixelBufferWithPresentationTime(pixelBuffer, presentationTime))
                {
                    // After a failed append the writer is in a failed state, so the loop stops and
                    // no playback file is returned.
                    break;
                }

                lastPresentationSeconds = presentationSeconds;
            }

            // A failed status returns null before the file is finished, while the using blocks
            // still dispose the writer objects.
            if (writer.Status == AVFoundation.AVAssetWriterStatus.Failed)
            {
                return null;
            }

            // The input must be marked finished before FinishWritingAsync so that the writer can
            // close the file.
            input.MarkAsFinished();
            await writer.FinishWritingAsync().ConfigureAwait(false);
        }

        var info = new FileInfo(outputPath);
        // A missing or zero-length file counts as failure even when writing reported that it
        // finished.
        if (!info.Exists || info.Length == 0)
        {
            return null;
        }

        return new VisualRecordingPlaybackFile(
            info.FullName,
            "video/mp4",
            info.Length,
            "mp4");
    }

    private static UIKit.UIImage? LoadFirstReadableImage(IReadOnlyList<VisualRecordingFrameInfo> frames)
    {
        foreach (var frame in frames)
        {
            var image = UIKit.UIImage.FromFile(frame.FilePath);
            if (image?.CGImage is not null)
            {
                return image;
            }

            // A frame image that fails to load is disposed here, so only the image that is
            // returned is left for the caller to dispose.
            image?.Dispose();
        }

        return null;
    }

    private static AVFoundation.AVAssetWriter? CreateWriter(string outputPath)
    {
        using var url = NSUrl.FromFilename(outputPath);
        var fileType = AVFoundation.AVFileTypes.Mpeg4;
        // The MPEG-4 file type constant is looked up, and "public.mpeg-4" is used if the lookup
        // yields null.
        var fileTypeString = AVFoundation.AVFileTypesExtensions.GetConstant(fileType)?.ToString() ?? "public.mpeg-4";
        var writer = new AVFoundation.AVAssetWriter(url, fileTypeString, out var error);
        // On a writer error, both the writer and the NSError are disposed and null is returned.
        if (error is not null)
        {
            writer?.Dispose();
            error.Dispose();
            return null;
        }

        return writer;
    }

    private static AVFoundation.AVAssetWriterInput CreateInput(int width, int height, int frameRate)
    {
        // MaxKeyFrameInterval is set to the frame rate, which places at least one key frame per
        // nominal second of video.
        var settings = new AVFoundation.AVVideoSettingsCompressed
        {
            CodecType = AVFoundation.AVVideoCodecType.H264,
            Width = width,
            Height = height,
            CodecSettings = new AVFoundation.AVVideoCodecSettings
            {
                AverageBitRate = EstimateBitRate(width, height, frameRate),
                MaxKeyFrameInterval = Math.Max(1, frameRate),
                ProfileLevelH264 = AVFoundation.AVVideoProfileLevelH264.HighAutoLevel
            }
        };

        var mediaType = AVFoundation.AVMediaTypes.Video;
        var mediaTypeString = AVFoundation.AVMediaTypesExtensions.GetConstant(mediaType)?.ToString() ?? "vide";
        // Turning real-time mode off suits this offline loop, which waits on ReadyForMoreMediaData
        // instead of dropping frames.
        return new AVFoundation.AVAssetWriterInput(mediaTypeString, settings)
        {
            ExpectsMediaDataInRealTime = false
        };
    }

    private static CVPixelBufferAttributes CreatePixelBufferAttributes(int width, int height)
    {
        return new CVPixelBufferAttributes
        {
            PixelFormatType = CVPixelFormatType.CV32BGRA,
            Width = width,
            Height = height,
            CGImageCompatibility = true,
            CGBitmapContextCompatibility = true
        };
    }

    private static CVPixelBuffer CreatePixelBuffer(CGImage image, int width, int height)
    {
        var attributes = CreatePixelBufferAttributes(width, height);
        // The buffer matches the adaptor's BGRA format. With PremultipliedFirst and 32-bit
        // little-endian order, the context lays each pixel's bytes out as B, G, R, A to match it.
        var buffer = new CVPixelBuffer(width, height, CVPixelFormatType.CV32BGRA, attributes);
        try
        {
            // The base address is valid only while the buffer is locked, so all drawing happens
            // between Lock and Unlock.
            buffer.Lock(CVPixelBufferLock.None);
            try
            {
                using var colorSpace = CGColorSpace.CreateDeviceRGB();
                using var context = new CGBitmapContext(
                    buffer.BaseAddress,
                    width,
                    height,
                    8,
                    buffer.BytesPerRow,
                    colorSpace,
                    CGBitmapFlags.PremultipliedFirst | CGBitmapFlags.ByteOrder32Little);
                // Clearing first gives transparent parts of the image a defined, cleared
                // background.
                context.ClearRect(new CGRect(0f, 0f, width, height));
                context.DrawImage(new CGRect(0f, 0f, width, height), image);
            }
            finally
            {
                buffer.Unlock(CVPixelBufferLock.None);
            }

            return buffer;
        }
        catch
        {
            // If drawing throws, the buffer is disposed before the exception is rethrown, and the
            // exception then propagates out of TryWriteMp4Async.
            buffer.Dispose();
            throw;
        }
    }

    private static int EstimateBitRate(int width, int height, int frameRate)
    {
        // For example, a 1280x720 capture at 30 fps gives 921,600 × 30 × 2 = 55,296,000, which is
        // clamped to 8,000,000, while a 100x100 capture at 10 fps gives 200,000, which is raised
        // to 600,000.
        var pixels = Math.Max(1, width * height);
        var cadence = Math.Clamp(frameRate, 1, 30);
        // ~2 bits per pixel per frame is comfortable for screen content. The
        // floor keeps tiny capture windows above the codec's practical lower
        // bound; the ceiling stops 4K captures from saturating the encoder.
        return Math.Clamp(pixels * cadence * 2, 600_000, 8_000_000);
    }
}
