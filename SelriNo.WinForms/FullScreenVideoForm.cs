/*
 * Shows an existing video control borderless across the whole monitor it is on, by moving that
 * control into this form when the form loads and putting it back when the form closes or is
 * disposed. The constructor records the control's parent, child position, dock, anchor and bounds
 * before anything changes. RestoreVideo uses that record once, guarded by the attached and
 * restored flags, so closing and then disposing do not restore twice. Escape or F11 closes the
 * form.
 */
using SelriNo.Core;

namespace SelriNo.WinForms;

internal sealed class FullScreenVideoForm : Form
{
    private readonly Control video;
    private readonly Control originalParent;
    private readonly int originalIndex;
    private readonly DockStyle originalDock;
    private readonly AnchorStyles originalAnchor;
    private readonly Rectangle originalBounds;
    private readonly Rectangle screenBounds;
    private bool attached;
    private bool restored;

    public FullScreenVideoForm(string title, Control video)
    {
        this.video = video;
        // A parent is required because restoring needs somewhere to return the control; without
        // one the form cannot be built.
        originalParent = video.Parent ?? throw new InvalidOperationException(AppText.T("The video view is not attached to its device card."));
        originalIndex = originalParent.Controls.GetChildIndex(video);
        originalDock = video.Dock;
        originalAnchor = video.Anchor;
        originalBounds = video.Bounds;
        Text = title;
        BackColor = Color.Black;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // The monitor is taken from the video's current position, before it is moved, so full
        // screen covers the screen the card was on.
        screenBounds = Screen.FromControl(video).Bounds;
        Bounds = screenBounds;
        ShowInTaskbar = false;
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    protected override void OnLoad(EventArgs e)
    {
        // Marks that the control has been taken, so RestoreVideo does nothing if the form never
        // loaded.
        attached = true;
        video.Parent = this;
        video.Dock = DockStyle.Fill;
        base.OnLoad(e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // ProcessCmdKey sees these keys before the video control does; returning true keeps them
        // from reaching it.
        if (keyData is Keys.Escape or Keys.F11)
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Reapply the captured monitor bounds once the form is shown.
        Bounds = screenBounds;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // A cancelled close leaves the video in full screen; it is put back only when the close
        // goes ahead.
        if (!e.Cancel)
        {
            RestoreVideo();
        }
    }

    private void RestoreVideo()
    {
        // Repeat calls from close and then dispose return here.
        if (restored || !attached)
        {
            return;
        }
        if (video.IsDisposed)
        {
            restored = true;
            return;
        }
        // With the card gone there is nowhere to return the control, so it is detached and
        // disposed here.
        if (originalParent.IsDisposed || originalParent.Disposing)
        {
            video.Parent = null;
            video.Dispose();
            restored = true;
            return;
        }
        // Layout is suspended so the card lays out once after all properties are restored; the
        // finally resumes it even if a step throws.
        originalParent.SuspendLayout();
        try
        {
            video.Parent = originalParent;
            // The index is clamped to the children now present, e.g. an original index of 3 with 2
            // children after re-adding becomes 1.
            originalParent.Controls.SetChildIndex(video, Math.Min(originalIndex, originalParent.Controls.Count - 1));
            video.Anchor = originalAnchor;
            video.Dock = originalDock;
            // Only an undocked control needs its old bounds; a docked one is sized by layout.
            if (originalDock == DockStyle.None)
            {
                video.Bounds = originalBounds;
            }
            restored = true;
        }
        finally
        {
            originalParent.ResumeLayout(true);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Restoring before base.Dispose gets the control out of this form before the form
            // disposes its own children.
            RestoreVideo();
        }
        base.Dispose(disposing);
    }
}
