namespace SelriNo.WinForms;

/// <summary>Switches a card's video between fit and fill, and draws which one is on.</summary>
internal sealed class VideoFitButton : Button
{
    private bool fillVideo;

    public VideoFitButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
    }

    public bool FillVideo
    {
        get => fillVideo;
        set
        {
            if (fillVideo == value) return;
            fillVideo = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // A frame with the picture inside: fit keeps bars above and below, fill covers the frame.
        var width = (int)Math.Round(22 * Ui.Dpi / 96f);
        var height = width * 2 / 3;
        var frame = new Rectangle((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
        var color = Enabled ? Color.FromArgb(55, 65, 81) : SystemColors.GrayText;
        using var pen = new Pen(color);
        using var brush = new SolidBrush(color);
        e.Graphics.DrawRectangle(pen, frame);
        var picture = fillVideo ? frame : Rectangle.Inflate(frame, 0, -height / 4);
        e.Graphics.FillRectangle(brush, Rectangle.Inflate(picture, -2, -2));
    }
}
