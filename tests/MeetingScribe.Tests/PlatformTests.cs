/*
 * Checks the host tools the app relies on: ffmpeg must be on the PATH, and on this GPU-less
 * machine GpuManagerService reports no NVIDIA GPU and recommends base.
 */
using MeetingScribe.Models;
using MeetingScribe.Services;
using Xunit;

namespace MeetingScribe.Tests;

/// <summary>FFmpeg check; GPU status and the model it recommends.</summary>
public class PlatformTests
{
    [Fact]
    public async Task FFmpegIsFoundOnThePath()
    {
        Assert.True(await new FFmpegSetupService().IsFFmpegAvailableAsync());
    }

    [Fact]
    public async Task NoGpuIsReportedHereAndTheBaseModelIsRecommended()
    {
        var gpu = new GpuManagerService();

        var info = await gpu.DetectGpuAsync();

        Assert.False(info.IsAvailable);
        Assert.Equal(Helpers.Loc.HomeNoNvidiaGpu, info.StatusText);
        Assert.False(gpu.IsCudaAvailable());
        Assert.Equal("base", gpu.GetRecommendedModel());
    }

    /// <summary>
    /// Each lower bound is inclusive: 1999 MB stays on base, 2000 MB moves to small, 4000 to medium
    /// and 6000 to large-v3-turbo.
    /// </summary>
    [Theory]
    [InlineData(1999, "base")]
    [InlineData(2000, "small")]
    [InlineData(4000, "medium")]
    [InlineData(6000, "large-v3-turbo")]
    public void RecommendedModelFollowsVramThresholds(long vramMb, string model)
    {
        Assert.Equal(model, new GpuInfo { IsAvailable = true, VramTotalMb = vramMb }.RecommendedModel.Name);
    }
}
