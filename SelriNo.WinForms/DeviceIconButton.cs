using System.ComponentModel;

namespace SelriNo.WinForms;

using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;

/// <summary>
/// Flat, transparent-background icon button styled for the device panel: no
/// border, only a subtle gray fill on hover/press. Can draw an icon-font glyph
/// or the hand-drawn "all recordings" glyph.
/// </summary>
internal sealed class DeviceIconButton : WinForms.Button {
    private bool showAllDatesIcon;

    [DefaultValue(false)]
    public bool ShowAllDatesIcon {
        get => showAllDatesIcon;
        set {
            if (showAllDatesIcon != value) {
                showAllDatesIcon = value;
                Invalidate();
            }
        }
    }

    private string glyph = "";

    public DeviceIconButton() {
        FlatStyle = WinForms.FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        FlatAppearance.MouseOverBackColor = Drawing.Color.FromArgb(230, 234, 240);
        FlatAppearance.MouseDownBackColor = Drawing.Color.FromArgb(215, 222, 232);
        // UserPaint routes painting through OnPaint, while the flat appearance colors still supply
        // the hover and press fill through base.OnPaint.
        SetStyle(WinForms.ControlStyles.AllPaintingInWmPaint | WinForms.ControlStyles.OptimizedDoubleBuffer | WinForms.ControlStyles.UserPaint | WinForms.ControlStyles.ResizeRedraw, true);
    }

    [DefaultValue("")]
    public string Glyph {
        get => glyph;
        set {
            // Setting the same value skips the repaint.
            if (glyph == value) return;
            glyph = value;
            Invalidate();
        }
    }

    protected override void OnPaint(WinForms.PaintEventArgs e) {
        base.OnPaint(e);

        // 96 DPI is the 100% baseline; at 144 DPI the scale is 1.5, giving an inset of 6 px and an
        // icon cap of 36 px.
        float dpiScale = Ui.Dpi / 96f;
        int inset = Math.Max(2, (int)Math.Round(4 * dpiScale));
        // The icon is at most 24 DIP and never larger than the inset client area.
        int iconExtent = Math.Max(0, Math.Min((int)Math.Round(24 * dpiScale), Math.Min(ClientSize.Height - 2 * inset, ClientSize.Width - 2 * inset)));
        // Below a client size of twice the inset the extent clamps to 0, so nothing is drawn and
        // no zero-sized font or transform is created.
        if (iconExtent == 0) return;

        var iconBounds = new Drawing.Rectangle(
            (ClientSize.Width - iconExtent) / 2,
            (ClientSize.Height - iconExtent) / 2,
            iconExtent, iconExtent);

        if (showAllDatesIcon) {
            // "All recordings" glyph: two filled rows, drawn on a 24×24 grid
            // that is scaled to fit the icon bounds.
            Drawing2D.GraphicsState state = e.Graphics.Save();
            try {
                e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
                e.Graphics.TranslateTransform(iconBounds.Left, iconBounds.Top);
                e.Graphics.ScaleTransform(iconExtent / 24f, iconExtent / 24f);

                using var fill = new Drawing.SolidBrush(Enabled ? Drawing.Color.FromArgb(33, 150, 243) : Drawing.SystemColors.GrayText);
                // The check mark is drawn in the background color over the filled square, so it
                // reads as cut out only while BackColor matches what sits behind the button.
                using var punch = new Drawing.Pen(BackColor, 1.6f);
                foreach (float clusterY in new float[] { 3f, 14f }) {
                    // A filled square with a check mark cut out of it.
                    e.Graphics.FillRectangle(fill, 3f, clusterY, 7f, 7f);
                    e.Graphics.DrawLines(punch, new[] {
                        new Drawing.PointF(4.3f, clusterY + 3.5f),
                        new Drawing.PointF(5.8f, clusterY + 5f),
                        new Drawing.PointF(8.7f, clusterY + 2f),
                    });
                    // A longer line with a shorter line below it.
                    e.Graphics.FillRectangle(fill, 12f, clusterY + 1f, 9f, 2f);
                    e.Graphics.FillRectangle(fill, 12f, clusterY + 5f, 6f, 2f);
                }
            } finally {
                // Restoring undoes the translate, scale and smoothing changes so nothing after
                // this glyph paints in the 24×24 grid space.
                e.Graphics.Restore(state);
            }
            // The two icon modes are exclusive: when ShowAllDatesIcon is set, Glyph is ignored.
            return;
        }

        // The font's pixel size equals the icon extent, so the glyph scales with DPI just as the
        // hand-drawn icon does.
        using var iconFont = new Drawing.Font("Segoe MDL2 Assets", iconExtent, Drawing.GraphicsUnit.Pixel);
        WinForms.TextRenderer.DrawText(e.Graphics, glyph, iconFont, iconBounds, Enabled ? ForeColor : Drawing.SystemColors.GrayText,
            WinForms.TextFormatFlags.HorizontalCenter | WinForms.TextFormatFlags.VerticalCenter | WinForms.TextFormatFlags.SingleLine | WinForms.TextFormatFlags.NoPrefix | WinForms.TextFormatFlags.NoPadding);
    }
}
