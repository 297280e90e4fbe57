using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;

namespace SelriNo.WinForms;

/// <summary>Plays a camera's live stream or a local recording in a modal window.</summary>
internal sealed class PlaybackForm : Form
{
    private readonly LibVLC vlc = new("--no-video-title-show", "--quiet");
    private readonly MediaPlayer player;
    private readonly VideoView view;

    public PlaybackForm(string title, string source, bool live, string username, string password)
    {
        Ui.Setup(this, title, new Size(960, 600));
        // The title is a device or file name, not a text to translate.
        Tag = "DoNotLocalizeTitle";
        player = new MediaPlayer(vlc);
        view = new VideoView { Dock = DockStyle.Fill, BackColor = Color.Black, MediaPlayer = player };
        Controls.Add(view);
        Shown += (_, _) =>
        {
            using var media = live ? RtspPlayback.CreateMedia(vlc, source, username, password) : new Media(vlc, source, FromType.FromPath);
            player.Play(media);
        };
        FormClosing += (_, _) => player.Stop();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            view.MediaPlayer = null;
            player.Dispose();
            vlc.Dispose();
        }
        base.Dispose(disposing);
    }
}
