// Stand-in for LibVLCSharp.WinForms' VideoView (that package is not served here): a Control that
// hands its native window to the MediaPlayer, so libvlc draws the video into it.
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms;

public class VideoView : Control
{
    // Until a view has a window of its own, its player draws into this view's own hidden one (libvlc
    // lets only one video output use a window), so libvlc never opens a window of its own.
    private Control? hiddenWindow;
    private MediaPlayer? mediaPlayer;

    public MediaPlayer? MediaPlayer
    {
        get => mediaPlayer;
        set
        {
            if (ReferenceEquals(mediaPlayer, value)) return;
            mediaPlayer = value;
            Attach();
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Attach();
    }

    private void Attach()
    {
        if (mediaPlayer is null) return;
        var window = IsHandleCreated ? Handle : (hiddenWindow ??= new Control()).Handle;
        if (Environment.OSVersion.Platform == PlatformID.Unix) mediaPlayer.XWindow = (uint)window;
        else mediaPlayer.Hwnd = window;
        // A video output that is already running keeps its window: selecting its track again moves
        // it into the new one.
        var track = mediaPlayer.VideoTrack;
        if (track < 0) return;
        mediaPlayer.SetVideoTrack(-1);
        mediaPlayer.SetVideoTrack(track);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            mediaPlayer = null;
            hiddenWindow?.Dispose();
        }
        base.Dispose(disposing);
    }
}
