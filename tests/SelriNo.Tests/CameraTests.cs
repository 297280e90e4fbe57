/*
 * Tests OnvifClient, DiscoveryService and VideoRecorder against the cameras served by
 * CameraFixture. They cover profile selection and stream URLs, the authentication message,
 * discovery results and progress reports, finished recordings and the storage limit. Each test
 * instance gets its own uniquely named temp folder, which Dispose deletes recursively.
 */
using System.Diagnostics;
using SelriNo.Core;
using SelriNo.Infrastructure;
using Xunit;

namespace SelriNo.Tests;

[Collection("camera")]
public sealed class CameraTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "selrino-recordings-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public async Task ConnectReadsTheCameraAndPicksTheProfile()
    {
        using var client = new OnvifClient("admin", "admin");
        // Camera 1 offers 1280×720 and 640×480, and asking for token "sub" at Standard returns
        // that profile and its RTSP address.
        var info = await client.ConnectAsync(CameraFixture.ServiceUrl(1), "sub", ResolutionPreference.Standard, CancellationToken.None);
        Assert.Equal(("Stand-in", "OnvifCamera"), (info.Manufacturer, info.Model));
        Assert.Equal([(1280, 720), (640, 480)], info.Profiles.Select(p => (p.Width, p.Height)));
        Assert.Equal(("sub", "rtsp://127.0.0.1:8554/cam1/sub"), (info.SelectedProfile.Token, info.StreamUrl));
        // With no token and an HD preference, camera 2 is expected to pick its "main" profile.
        Assert.Equal("main", (await client.ConnectAsync(CameraFixture.ServiceUrl(2), null, ResolutionPreference.HD, CancellationToken.None)).SelectedProfile.Token);
        // Even with the "main" token, a VGA preference is expected to yield camera 2's sub stream.
        Assert.Equal("rtsp://127.0.0.1:8554/cam2/sub", (await client.ConnectAsync(CameraFixture.ServiceUrl(2), "main", ResolutionPreference.VGA, CancellationToken.None)).StreamUrl);
        // Neither profile of camera 1 is 1920×1080, so FullHD must fail with an
        // InvalidDataException rather than fall back to another profile.
        var missing = await Assert.ThrowsAsync<InvalidDataException>(() => client.ConnectAsync(CameraFixture.ServiceUrl(1), null, ResolutionPreference.FullHD, CancellationToken.None));
        Assert.Contains("1920×1080 is unavailable", missing.Message);
    }

    [Fact]
    public async Task AWrongPasswordGivesTheAuthenticationMessage()
    {
        using var client = new OnvifClient("admin", "wrong");
        var error = await Assert.ThrowsAsync<OnvifRequestException>(() => client.ConnectAsync(CameraFixture.ServiceUrl(1), null, ResolutionPreference.Standard, CancellationToken.None));
        Assert.Contains("authentication was rejected", error.Message);
    }

    [Fact]
    public async Task DiscoveryFindsBothCameras()
    {
        var reported = new List<DiscoveredDevice>();
        // SynchronousProgress adds each report to the list during the scan, so the list is
        // complete when ScanAsync returns and can be compared in order with the result.
        var found = await new DiscoveryService().ScanAsync(new SynchronousProgress(reported.Add), CancellationToken.None);
        Assert.Equal(2, found.Count);
        Assert.Equal(found, reported);
        var first = found.Single(d => d.ServiceUrl == CameraFixture.ServiceUrl(1));
        Assert.Equal(("127.0.0.1", "Camera 1", "OnvifCamera"), (first.IpAddress, first.Name, first.Model));
        Assert.StartsWith("urn:uuid:", first.Uuid);
    }

    [Fact]
    public async Task RecordingEndsAsPlayableClipsInTheDeviceFolder()
    {
        var device = new SavedDevice { Username = "admin" };
        var settings = new AppSettings { VideoFolder = root, ClipSeconds = 10 };
        var recorder = new VideoRecorder();
        await recorder.StartAsync(device, "rtsp://127.0.0.1:8554/live", "admin", settings, CancellationToken.None);
        Assert.True(recorder.IsRecording);
        // Four seconds against a ten-second clip length leaves exactly one clip, which must be
        // longer than one second.
        await Task.Delay(4000);
        await recorder.StopAsync(true);
        Assert.False(recorder.IsRecording);
        // The clip sits in the per-device folder under root, and its name must no longer carry
        // ".partial", which shows the stop finished it.
        var clip = Assert.Single(Directory.GetFiles(AppStore.DeviceFolder(root, device.Id)));
        Assert.EndsWith(".mp4", clip);
        Assert.DoesNotContain(".partial", clip);
        using var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{clip}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // ffprobe prints the duration with a dot as decimal separator, hence the invariant
        // culture.
        Assert.True(double.Parse(probe.StandardOutput.ReadToEnd().Trim(), System.Globalization.CultureInfo.InvariantCulture) > 1);
    }

    [Fact]
    public async Task RecordingDoesNotStartPastTheStorageLimit()
    {
        Directory.CreateDirectory(root);
        // The 200,000,000-byte file is twice the 0.1 GB limit under a decimal gigabyte, so
        // StartAsync must refuse. The ".partial" name shows that unfinished files count toward the
        // limit.
        using (var active = File.Create(Path.Combine(root, "other.partial.mp4"))) active.SetLength(200_000_000);
        var recorder = new VideoRecorder();
        await Assert.ThrowsAsync<RecordingException>(() => recorder.StartAsync(new SavedDevice(), "rtsp://127.0.0.1:8554/live", "", new AppSettings { VideoFolder = root, MaximumStorageGb = 0.1m }, CancellationToken.None));
        Assert.False(recorder.IsRecording);
    }

    /// <summary>
    /// Calls the action at once on the reporting thread, so each report reaches the list before
    /// ScanAsync returns.
    /// </summary>
    private sealed class SynchronousProgress(Action<DiscoveredDevice> report) : IProgress<DiscoveredDevice>
    {
        public void Report(DiscoveredDevice value) => report(value);
    }
}
