// Stand-in for LibVLCSharp.WinForms' VideoView (that package is not served here): a Control that
// hands its native window to the MediaPlayer, so libvlc draws the video into it.
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms;

public class VideoView : Control
{
    private MediaPlayer? mediaPlayer;

    public MediaPlayer? MediaPlayer
    {
        get => mediaPlayer;
        set
        {
            if (ReferenceEquals(mediaPlayer, value)) return;
            mediaPlayer = value;
            if (IsHandleCreated) Attach();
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
        if (Environment.OSVersion.Platform == PlatformID.Unix) mediaPlayer.XWindow = (uint)Handle;
        else mediaPlayer.Hwnd = Handle;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) mediaPlayer = null;
        base.Dispose(disposing);
    }
}
