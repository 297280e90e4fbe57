using System.Diagnostics;
using System.Globalization;
using SelriNo.Core;

namespace SelriNo.Infrastructure;

/// <summary>
/// Records one camera stream with ffmpeg, without re-encoding, as consecutive MP4 clips in the
/// device's folder. Each clip is written as NAME.partial.mp4 and published as NAME.mp4 once complete.
/// </summary>
public sealed class VideoRecorder
{
    private Process? ffmpeg;
    private Task publishing = Task.CompletedTask;
    private CancellationTokenSource discard = new();

    public bool IsRecording { get; private set; }
    public DateTimeOffset StartedAt { get; private set; }
    /// <summary>An English catalog key; empty when there is nothing to say.</summary>
    public string Status { get; private set; } = "";

    public async Task StartAsync(SavedDevice device, string streamUrl, string password, AppSettings settings, CancellationToken cancellation)
    {
        if (IsRecording) return;
        Status = "";
        // The folder is made first: the storage check needs the video root to exist.
        var folder = AppStore.DeviceFolder(VideoStorageManager.ValidateRoot(settings.VideoFolder), device.Id);
        Directory.CreateDirectory(folder);
        await VideoStorageManager.EnsureWithinLimitAsync(settings.VideoFolder, settings.MaximumStorageGb, cancellation);
        var input = OnvifClient.AuthenticatedStreamUrl(streamUrl, device.Username, password);
        var process = new Process
        {
            StartInfo = new ProcessStartInfo("ffmpeg",
                $"-hide_banner -loglevel error -i \"{input}\" -map 0 -c copy -f segment -segment_format mp4 " +
                $"-segment_time {Math.Max(1, settings.ClipSeconds).ToString(CultureInfo.InvariantCulture)} -reset_timestamps 1 -strftime 1 " +
                $"-segment_list pipe:1 -segment_list_type flat \"{Path.Combine(folder, "%Y%m%d-%H%M%S.partial.mp4")}\"")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            },
            EnableRaisingEvents = true
        };
        var discardClips = discard = new CancellationTokenSource();
        // Only the current run's ffmpeg ending by itself is reported; a stopped one is no longer current.
        process.Exited += (_, _) =>
        {
            if (ffmpeg != process) return;
            IsRecording = false;
            Status = "Recording stopped: the stream ended or could not be recorded.";
        };
        ffmpeg = process;
        try { process.Start(); }
        catch { ffmpeg = null; process.Dispose(); throw; }
        // ffmpeg prints each clip's name when the clip is complete.
        publishing = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                var partial = Path.Combine(folder, line.Trim());
                if (discardClips.IsCancellationRequested || !partial.EndsWith(".partial.mp4", StringComparison.Ordinal)) continue;
                await VideoStorageManager.PublishClipsAsync(() =>
                {
                    if (File.Exists(partial)) File.Move(partial, partial.Substring(0, partial.Length - ".partial.mp4".Length) + ".mp4");
                });
            }
        });
        _ = process.StandardError.ReadToEndAsync();
        StartedAt = DateTimeOffset.Now;
        IsRecording = true;
    }

    /// <summary>With finalize, ffmpeg is asked to quit so that the last clip is a playable MP4, which is then published.</summary>
    public async Task StopAsync(bool finalize)
    {
        var process = ffmpeg;
        if (process is null) return;
        ffmpeg = null;
        if (!finalize) discard.Cancel();
        IsRecording = false;
        try
        {
            if (finalize && !process.HasExited)
            {
                await process.StandardInput.WriteAsync("q");
                await process.StandardInput.FlushAsync();
                await Task.Run(() => process.WaitForExit(10_000));
            }
            if (!process.HasExited) process.Kill();
            if (finalize) await publishing;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        finally { process.Dispose(); }
    }
}
