using Vidrion.Capture;

namespace Vidrion.Tests;

public class Mp4WriterTests
{
    [Theory]
    // 1920x1080 at 30 fps gives the base of each quality.
    [InlineData(1920, 1080, 30, VideoQuality.Compact, 2_500_000u)]
    [InlineData(1920, 1080, 30, VideoQuality.Standard, 4_500_000u)]
    [InlineData(1920, 1080, 30, VideoQuality.High, 8_000_000u)]
    // Scaled by the pixel count and by the square root of the frame rate: 8e6 × 4/9 × √2.
    [InlineData(1280, 720, 60, VideoQuality.High, 5_028_314u)]
    // Clamped to 0.8 and 30 Mbit/s.
    [InlineData(16, 16, 30, VideoQuality.Standard, 800_000u)]
    [InlineData(7680, 4320, 120, VideoQuality.High, 30_000_000u)]
    // A frame rate of 0 counts as 1: 4.5e6 × √(1/30).
    [InlineData(1920, 1080, 0, VideoQuality.Standard, 821_583u)]
    public void ComputeVideoBitrate_ScalesTheBaseAndClamps(int width, int height, int fps, VideoQuality quality, uint expected)
    {
        Assert.Equal(expected, Mp4Writer.ComputeVideoBitrate(width, height, fps, quality));
    }
}
