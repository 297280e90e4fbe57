using System.Diagnostics;
using SelriNo.Core;

namespace SelriNo.WinForms;

/// <summary>One frame of a recording as a 160×90 gallery thumbnail, taken with ffmpeg.</summary>
internal static class GalleryThumbnail
{
    /// <summary>The thumbnail, or null with the reason in Error.</summary>
    public sealed record Result(Bitmap? Image, string Error);

    public static async Task<Result> CreateAsync(string path, string folder, CancellationToken cancellation)
    {
        var name = Path.GetFileName(path);
        // ffmpeg runs in the device folder and reads the file by name, so no path reaches its arguments.
        var start = new ProcessStartInfo("ffmpeg", $"-hide_banner -loglevel error -i \"file:{name}\" -frames:v 1 " +
            "-vf scale=160:90:force_original_aspect_ratio=decrease,pad=160:90:(ow-iw)/2:(oh-ih)/2 -f image2pipe -c:v png pipe:1")
        {
            WorkingDirectory = folder, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        try
        {
            using var ffmpeg = Process.Start(start)!;
            using var cancel = cancellation.Register(() => { try { ffmpeg.Kill(); } catch (InvalidOperationException) { } });
            var errors = ffmpeg.StandardError.ReadToEndAsync();
            using var png = new MemoryStream();
            await ffmpeg.StandardOutput.BaseStream.CopyToAsync(png);
            var error = (await errors).Trim();
            ffmpeg.WaitForExit();
            cancellation.ThrowIfCancellationRequested();
            if (ffmpeg.ExitCode != 0 || png.Length == 0)
                return new Result(null, AppText.F($"No thumbnail for {name}: {error.Split('\n').LastOrDefault()}"));
            png.Position = 0;
            using var frame = Image.FromStream(png);
            return new Result(new Bitmap(frame, 160, 90), "");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return new Result(null, AppText.F($"No thumbnail for {name}: ffmpeg is not installed."));
        }
    }
}
