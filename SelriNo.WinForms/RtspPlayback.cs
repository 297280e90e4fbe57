/*
 * Gives libvlc camera streams through an ffmpeg child process that copies the stream unchanged
 * into MPEG-TS on a pipe, which a custom MediaInput feeds to libvlc. TestAsync plays through that
 * same path with dummy outputs. It polls until frames are decoded, then returns the direct-stream
 * connection with the decoded size.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;
using SelriNo.Core;
using SelriNo.Infrastructure;

namespace SelriNo.WinForms;

/// <summary>Opens camera streams in libvlc with their credentials, and tests a direct RTSP stream.</summary>
internal static class RtspPlayback
{
    /// <summary>
    /// How long TestAsync waits for frames; the 25 seconds in its last error message must stay in
    /// step with this.
    /// </summary>
    private static readonly TimeSpan FrameWait = TimeSpan.FromSeconds(25);

    /// <summary>
    /// The credentials are put into the URL that ffmpeg opens, not passed to libvlc; the caller
    /// owns and disposes the returned Media.
    /// </summary>
    public static Media CreateMedia(LibVLC vlc, string url, string username, string password) =>
        new(vlc, new FfmpegInput(OnvifClient.AuthenticatedStreamUrl(url, username, password)));

    /// <summary>Waits for decoded video frames, and gives the stream with the frames' size.</summary>
    public static async Task<ConnectionInfo> TestAsync(string url, string username, string password, CancellationToken cancellation)
    {
        // Called only to validate the address, so a non-rtsp URL throws InvalidDataException
        // before any libvlc work; its result is discarded.
        DirectStream.Connection(url, 0, 0);
        // Dummy video and audio outputs let the test decode without opening a window or playing
        // sound.
        using var vlc = new LibVLC("--quiet", "--vout=dummy", "--aout=dummy");
        using var media = CreateMedia(vlc, url, username, password);
        using var player = new MediaPlayer(media);
        var failed = false;
        // Set from libvlc's event thread and read by the polling loop below.
        player.EncounteredError += (_, _) => failed = true;
        if (!player.Play()) throw new InvalidDataException("The RTSP stream could not be opened. Check the address, username and password.");
        try
        {
            var deadline = DateTime.UtcNow + FrameWait;
            while (DateTime.UtcNow < deadline)
            {
                // Polls every 200 ms; on cancellation Task.Delay throws, and the finally block
                // still stops the player.
                await Task.Delay(200, cancellation);
                if (failed || player.State is VLCState.Error or VLCState.Ended)
                    throw new InvalidDataException("The RTSP stream could not be opened. Check the address, username and password.");
                var video = media.Tracks.FirstOrDefault(track => track.TrackType == TrackType.Video).Data.Video;
                // Both a decoded-frame count and a non-zero size are required; a 1280×720 stream
                // returns Connection(url, 1280, 720).
                if (media.Statistics.DecodedVideo > 0 && video.Width > 0 && video.Height > 0)
                    return DirectStream.Connection(url, (int)video.Width, (int)video.Height);
            }
            throw new InvalidDataException("No video frames arrived within 25 seconds. Check the RTSP address, username and password.");
        }
        finally { await Task.Run(player.Stop); }
    }

    /// <summary>
    /// Debian's libvlc has no RTSP client (its live555 module is not built), so ffmpeg receives the
    /// stream and hands it on unchanged as MPEG-TS; it runs while libvlc reads.
    /// </summary>
    private sealed class FfmpegInput(string url) : MediaInput
    {
        /// <summary>
        /// Each Read copies at most 64 KiB, however much libvlc asks for.
        /// </summary>
        private readonly byte[] buffer = new byte[65536];
        private Process? ffmpeg;

        public override bool Open(out ulong size)
        {
            // libvlc takes UInt64.MaxValue as an unknown length, which suits a live pipe.
            size = ulong.MaxValue;
            ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-hide_banner -loglevel error -i \"{url}\" -map 0 -c copy -f mpegts pipe:1")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Drains stderr so ffmpeg never blocks on a full error pipe.
            _ = ffmpeg.StandardError.ReadToEndAsync();
            return true;
        }

        public override int Read(IntPtr target, uint length)
        {
            // Blocks until ffmpeg writes; a request for 1,000,000 bytes reads at most 65536. A
            // return of 0 at ffmpeg's end of output marks the end of the stream.
            var read = ffmpeg!.StandardOutput.BaseStream.Read(buffer, 0, (int)Math.Min(length, (uint)buffer.Length));
            Marshal.Copy(buffer, 0, target, read);
            return read;
        }

        /// <summary>
        /// A pipe only moves forward, so every seek is refused.
        /// </summary>
        public override bool Seek(ulong offset) => false;

        public override void Close()
        {
            // InvalidOperationException covers a process that exits or was never started between
            // the check and Kill.
            try { if (ffmpeg?.HasExited == false) ffmpeg.Kill(); }
            catch (InvalidOperationException) { }
            ffmpeg?.Dispose();
            ffmpeg = null;
        }
    }
}
