using SelriNo.WinForms;
using Xunit;

namespace SelriNo.Tests;

[Collection("camera")]
public sealed class PlaybackTests
{
    [Fact]
    public async Task ADirectStreamTestReportsTheFrameSize()
    {
        var info = await RtspPlayback.TestAsync("rtsp://127.0.0.1:8554/live", "admin", "admin", CancellationToken.None);
        Assert.Equal(("rtsp://127.0.0.1:8554/live", 1280, 720), (info.StreamUrl, info.SelectedProfile.Width, info.SelectedProfile.Height));
    }
}
