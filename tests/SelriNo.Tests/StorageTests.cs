using SelriNo.Infrastructure;
using Xunit;

namespace SelriNo.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "selrino-videos-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    /// <summary>A sparse file of the given size, last written (and so created, for Mono) at the given age.</summary>
    private string Clip(string name, long megabytes, int ageHours)
    {
        var path = Path.Combine(root, "device", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var file = File.Create(path)) file.SetLength(megabytes * 1_000_000);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-ageHours));
        return path;
    }

    [Fact]
    public async Task OldestCompletedClipGoesFirstAndActiveClipsStay()
    {
        var oldest = Clip("a.mp4", 50, 3);
        var active = Clip("b.partial.mp4", 60, 4);
        var newer = Clip("c.mp4", 30, 2);
        var note = Clip("notes.txt", 200, 5);
        await VideoStorageManager.EnsureWithinLimitAsync(root, 0.1m, CancellationToken.None);
        Assert.False(File.Exists(oldest));
        Assert.True(File.Exists(active) && File.Exists(newer) && File.Exists(note));
        Assert.Equal(90_000_000, await VideoStorageManager.GetUsageAsync(root, CancellationToken.None));
    }

    [Fact]
    public async Task RecordingIsRefusedWhenOnlyActiveClipsAreLeft()
    {
        Clip("a.mp4", 20, 3);
        var active = Clip("b.partial.mp4", 120, 4);
        var error = await Assert.ThrowsAsync<RecordingException>(() => VideoStorageManager.EnsureWithinLimitAsync(root, 0.1m, CancellationToken.None));
        Assert.Contains("Could not free enough space", error.Message);
        Assert.True(File.Exists(active));
    }

    [Fact]
    public async Task UnusableRootsAndLimitsAreRefused()
    {
        Assert.Throws<ArgumentException>(() => VideoStorageManager.ValidateRoot("/"));
        Assert.Throws<ArgumentException>(() => VideoStorageManager.ValidateRoot("videos"));
        Assert.Equal(root, VideoStorageManager.ValidateRoot(root + "/"));
        await Assert.ThrowsAsync<RecordingException>(() => VideoStorageManager.EnsureWithinLimitAsync(root, 0.05m, CancellationToken.None));
        Assert.Equal(0, await VideoStorageManager.GetUsageAsync(root, CancellationToken.None));
    }
}
