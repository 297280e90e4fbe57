using SelriNo.Core;

namespace SelriNo.WinForms;

/// <summary>
/// The record button: the toolbar's global one reads "Record All" or "Stop All" beside its mark, a
/// card's one shows only a record or stop mark.
/// </summary>
internal sealed class RecordButton : Button
{
    private readonly bool global;
    private bool recording;

    public RecordButton(bool global)
    {
        this.global = global;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = global ? 1 : 0;
        BackColor = Color.White;
        if (global) Padding = new Padding(22, 0, 0, 0);
        UpdateText();
    }

    public bool Recording
    {
        get => recording;
        set
        {
            if (recording == value) return;
            recording = value;
            UpdateText();
            Invalidate();
        }
    }

    private void UpdateText()
    {
        if (global) Text = AppText.T(recording ? "Stop All" : "Record All");
        AccessibleName = AppText.T(recording ? "Stop recording" : "Start recording");
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // A red dot to record, a dark square to stop; the global button draws it left of its text.
        var size = (int)Math.Round(12 * Ui.Dpi / 96f);
        var x = global ? (int)Math.Round(10 * Ui.Dpi / 96f) : (ClientSize.Width - size) / 2;
        var mark = new Rectangle(x, (ClientSize.Height - size) / 2, size, size);
        using var brush = new SolidBrush(!Enabled ? SystemColors.GrayText : recording ? Color.FromArgb(55, 65, 81) : Color.Firebrick);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        if (recording) e.Graphics.FillRectangle(brush, mark);
        else e.Graphics.FillEllipse(brush, mark);
    }
}
