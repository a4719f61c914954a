/*
 * Encodes captured video frames and optional stereo PCM audio into an MP4 file through a Media
 * Foundation sink writer. The constructor sets up an H.264 stream fed with 32-bit RGB frames and,
 * if asked, an AAC stream fed with 48 kHz stereo 16-bit PCM, then starts writing. Callers fill a
 * buffer with CopyVideoFrame and pass it to WriteVideo, and push audio through WriteAudio. Both
 * paths go through Write, which shares one lock with Finish, so once Finish has run any later
 * samples are quietly dropped.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace Vidrion.Capture;

/// <summary>
/// Minimal MP4 sink writer for recorded video+audio.
/// Video goes in GPU-blit-compatible 32-bit RGB.
/// </summary>
internal sealed class Mp4Writer : IDisposable
{
    private readonly IMFSinkWriter _writer;
    private readonly int _videoStream;
    /// <summary>
    /// A value of -1 means the file has no audio stream, and WriteAudio then does nothing.
    /// </summary>
    private readonly int _audioStream = -1;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Guards _finished and every WriteSample and Finalize call, so writes from several threads
    /// never overlap finalization.
    /// </summary>
    private readonly object _lock = new();
    private bool _finished;
    /// <summary>
    /// Process-wide flag, shared by every instance, so MFStartup is called only once.
    /// </summary>
    private static int _mfStarted;

    public Mp4Writer(string path, int width, int height, int fps, bool withAudio, uint bitrate)
    {
        EnsureStarted();
        _width = width;
        _height = height;

        using var attributes = MediaFactory.MFCreateAttributes(2);
        attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
        // Our clock is the video frame count, so throttling would stall video waiting on audio.
        attributes.Set(SinkWriterAttributeKeys.DisableThrottling, 1u);
        _writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, attributes);

        // Packs the width into the high 32 bits and the height into the low 32 bits. For 1920x1080
        // the value is 1920 << 32 | 1080.
        ulong size = (ulong)width << 32 | (uint)height;
        // The frame rate is stored as the ratio fps/1.
        ulong frameRate = (ulong)fps << 32 | 1;
        ulong pixelAspect = 1UL << 32 | 1;

        using (var output = MediaFactory.MFCreateMediaType())
        {
            output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            output.Set(MediaTypeAttributeKeys.Subtype, H264Subtype);
            output.Set(MediaTypeAttributeKeys.AvgBitrate, bitrate);
            output.Set(MediaTypeAttributeKeys.InterlaceMode, 2u); // progressive
            output.Set(MediaTypeAttributeKeys.FrameSize, size);
            output.Set(MediaTypeAttributeKeys.FrameRate, frameRate);
            output.Set(MediaTypeAttributeKeys.PixelAspectRatio, pixelAspect);
            output.Set(MediaTypeAttributeKeys.Mpeg2Profile, 100u); // high profile
            _videoStream = _writer.AddStream(output);
        }

        using (var input = MediaFactory.MFCreateMediaType())
        {
            input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
            input.Set(MediaTypeAttributeKeys.InterlaceMode, 2u);
            input.Set(MediaTypeAttributeKeys.FrameSize, size);
            input.Set(MediaTypeAttributeKeys.FrameRate, frameRate);
            input.Set(MediaTypeAttributeKeys.PixelAspectRatio, pixelAspect);
            input.Set(MediaTypeAttributeKeys.DefaultStride, (uint)(width * 4));

            using var encoding = MediaFactory.MFCreateAttributes(4);
            encoding.Set(CodecApiRateControlMode, RateControlPeakConstrainedVbr);
            encoding.Set(CodecApiMeanBitRate, bitrate);
            // Peaks may reach 125% of the mean, so a mean of 8,000,000 allows a peak of
            // 10,000,000.
            encoding.Set(CodecApiMaxBitRate, bitrate * 5 / 4);
            // The GOP length is two seconds of frames, so 30 fps gives 60.
            encoding.Set(CodecApiGopSize, (uint)(fps * 2));
            try
            {
                // The encoder hints are applied along with the input type. If that call fails for
                // any reason, the type is set again without them. If the retry also fails, the
                // constructor throws.
                _writer.SetInputMediaType(_videoStream, input, encoding);
            }
            catch
            {
                // Hardware encoders that refuse any mismatch outright; fall back to no hints.
                _writer.SetInputMediaType(_videoStream, input, null);
            }
        }

        if (withAudio)
        {
            using (var output = MediaFactory.MFCreateMediaType())
            {
                output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                output.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
                output.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
                output.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
                output.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                // 24000 bytes/s is 192 kbit/s, the same as AudioBitrate.
                output.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 24000u);
                _audioStream = _writer.AddStream(output);
            }

            using var input = MediaFactory.MFCreateMediaType();
            input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
            input.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
            input.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
            input.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, 48000u);
            input.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
            input.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 4u);
            // 48000 frames/s times the 4-byte block (2 channels × 2 bytes) gives 192000 bytes/s.
            input.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 192000u);
            _writer.SetInputMediaType(_audioStream, input, null);
        }

        _writer.BeginWriting();
    }

    /// <summary>Base bitrate for 1920x1080@30 by quality, scaled by pixel count and by the
    /// square root of the frame rate, clamped to 0.8-30 Mbit/s.</summary>
    public static uint ComputeVideoBitrate(int width, int height, int fps, VideoQuality quality)
    {
        // Any quality other than Compact or High uses the middle base rate.
        double basePerSec = quality switch { VideoQuality.Compact => 2.5e6, VideoQuality.High => 8e6, _ => 4.5e6 };
        double sizeFactor = (double)width * height / (1920.0 * 1080);
        // A frame rate of zero or less counts as 1. As an example, 1280x720 at 60 fps on High
        // gives 8e6 × 0.444 × 1.414, about 5.03 Mbit/s.
        double fpsFactor = Math.Sqrt(Math.Max(fps, 1) / 30.0);
        return (uint)Math.Clamp(basePerSec * sizeFactor * fpsFactor, 0.8e6, 30e6);
    }

    public static void EnsureStarted()
    {
        // Only the first caller sees 0 returned by the exchange, so only that caller runs the
        // startup.
        if (Interlocked.Exchange(ref _mfStarted, 1) == 0)
            MediaFactory.MFStartup(false).CheckError();
    }

    /// <summary>
    /// Copies a mapped GPU frame into an MF buffer row by row, dropping the source pitch padding.
    /// </summary>
    public unsafe IMFMediaBuffer CopyVideoFrame(nint source, int sourcePitch)
    {
        // Each pixel takes 4 bytes. A 1920-wide frame therefore copies 7680 bytes per row and
        // skips the rest of each sourcePitch row.
        int rowSize = _width * 4;
        int total = rowSize * _height;
        var buffer = MediaFactory.MFCreateMemoryBuffer(total);
        buffer.Lock(out var dest, out _, out _);
        try
        {
            var src = (byte*)source;
            var dst = (byte*)dest;
            for (int y = 0; y < _height; y++)
                Buffer.MemoryCopy(src + (long)y * sourcePitch, dst + (long)y * rowSize, rowSize, rowSize);
        }
        finally { buffer.Unlock(); }
        // Set after unlocking so the writer knows how many bytes are valid. The caller owns the
        // returned buffer, and WriteVideo disposes it.
        buffer.CurrentLength = total;
        return buffer;
    }

    public void WriteVideo(IMFMediaBuffer buffer, long time, long duration)
    {
        using (buffer)
            Write(_videoStream, buffer, time, duration);
    }

    /// <summary>Interleaved 48 kHz stereo 16-bit PCM; <paramref name="source"/> may be null for silence.</summary>
    public unsafe void WriteAudio(nint source, int frames, long time)
    {
        if (_audioStream < 0 || frames <= 0)
            return;

        // Each stereo 16-bit frame is 4 bytes.
        int bytes = frames * 4;
        using var buffer = MediaFactory.MFCreateMemoryBuffer(bytes);
        buffer.Lock(out var dest, out _, out _);
        try
        {
            if (source == 0)
                new Span<byte>((void*)dest, bytes).Clear();
            else
                Buffer.MemoryCopy((void*)source, (void*)dest, bytes, bytes);
        }
        finally { buffer.Unlock(); }
        buffer.CurrentLength = bytes;
        // The duration is in 100 ns units. For example, 480 frames become 480 × 10,000,000 / 48000
        // = 100,000, which is 10 ms.
        Write(_audioStream, buffer, time, (long)frames * 10_000_000L / 48000);
    }

    private void Write(int stream, IMFMediaBuffer buffer, long time, long duration)
    {
        // The sample is built outside the lock, so only the WriteSample call itself waits on
        // Finish or on other writers.
        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time;
        sample.SampleDuration = duration;
        lock (_lock)
        {
            if (!_finished)
                _writer.WriteSample(stream, sample);
        }
    }

    public void Finish()
    {
        lock (_lock)
        {
            if (_finished)
                return;
            // The flag is set before Finalize. If Finalize throws, later calls still return early
            // and later samples are still dropped.
            _finished = true;
            _writer.Finalize();
        }
    }

    public void Dispose()
    {
        // Errors from Finish are swallowed so that the writer is always released.
        try { Finish(); } catch { }
        _writer.Dispose();
    }

    /// <summary>
    /// GUIDs used in the constructor as the video output subtype and as encoder attribute keys.
    /// </summary>
    private static readonly Guid H264Subtype = new("34363248-0000-0010-8000-00AA00389B71");
    private static readonly Guid CodecApiRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    private static readonly Guid CodecApiMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    private static readonly Guid CodecApiGopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    private static readonly Guid CodecApiMaxBitRate = new("9651eae4-39b9-4ebf-85ef-d7f444ec7465");
    private const uint RateControlPeakConstrainedVbr = 1;

    public const int AudioBitrate = 192_000;
}
