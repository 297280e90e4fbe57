/*
 * Shows a small dark button over the top-right corner of a video surface, drawn as four corner
 * marks, and runs the caller's toggle on click. The owner calls SetState to choose the enter or
 * exit look and whether the button is enabled. It calls RefreshPlacement to recheck canShow and
 * reposition. Resizes and layouts of the surface keep the button in place and on top.
 */
using SelriNo.Core;

namespace SelriNo.WinForms;

/// <summary>
/// The full-screen button over the top-right corner of a card's video surface, shown only while
/// canShow() holds.
/// </summary>
internal sealed class VideoOverlayButton : Button
{
    private readonly Control surface;
    private readonly Func<bool> canShow;
    private readonly ToolTip tip = new();
    private bool fullScreen;

    public VideoOverlayButton(Control surface, Func<bool> canShow, Action toggle)
    {
        this.surface = surface;
        this.canShow = canShow;
        // 32 pixels at 96 DPI, scaled by the screen's DPI: 48 at 144 DPI.
        var size = (int)Math.Round(32 * Ui.Dpi / 96f);
        Size = new Size(size, size);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.FromArgb(40, 40, 40);
        Click += (_, _) => toggle();
        surface.Controls.Add(this);
        // A resize only moves the button; visibility changes only through RefreshPlacement.
        surface.SizeChanged += (_, _) => Place();
        // The card brings its video or placeholder to the front; the button stays above them.
        surface.Layout += (_, _) => { if (surface.Controls.GetChildIndex(this) != 0) BringToFront(); };
        // Starts in the enter-full-screen look and enabled.
        SetState(false, true);
        RefreshPlacement();
    }

    public void SetState(bool fullScreen, bool enabled)
    {
        this.fullScreen = fullScreen;
        Enabled = enabled;
        AccessibleName = AppText.T(fullScreen ? "Exit full screen" : "Full screen");
        // The tooltip shows the same translated text as the accessible name.
        tip.SetToolTip(this, AccessibleName);
        Invalidate();
    }

    public void RefreshPlacement()
    {
        // canShow is consulted only here, so the owner must call this whenever that answer may
        // change.
        Visible = canShow();
        Place();
        BringToFront();
    }

    private void Place()
    {
        var margin = (int)Math.Round(8 * Ui.Dpi / 96f);
        // With a 300-pixel surface, a 32-pixel button and an 8-pixel margin, the button sits at x
        // 260, y 8; Max keeps x at 0 on a surface narrower than the button.
        Location = new Point(Math.Max(0, surface.ClientSize.Width - Width - margin), margin);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Four corners pointing out to enter full screen, pointing in to leave it.
        using var pen = new Pen(Enabled ? Color.White : Color.Gray, 2);
        // For a 32-pixel button, the marks lie on a box inset by 8 pixels, with 5-pixel arms.
        var inset = Width / 4;
        var arm = Width / 6;
        var box = Rectangle.Inflate(ClientRectangle, -inset, -inset);
        foreach (var (x, y, dx, dy) in new[] { (box.Left, box.Top, 1, 1), (box.Right, box.Top, -1, 1), (box.Left, box.Bottom, 1, -1), (box.Right, box.Bottom, -1, -1) })
        {
            // In full screen, each corner point moves inward by one arm, and the negative sign
            // draws its arms back toward the box's corner, so the marks point in.
            var corner = fullScreen ? new Point(x + dx * arm, y + dy * arm) : new Point(x, y);
            var sign = fullScreen ? -1 : 1;
            e.Graphics.DrawLine(pen, corner, new Point(corner.X + sign * dx * arm, corner.Y));
            e.Graphics.DrawLine(pen, corner, new Point(corner.X, corner.Y + sign * dy * arm));
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) tip.Dispose();
        base.Dispose(disposing);
    }
}
