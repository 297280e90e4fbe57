using SelriNo.Core;
using SelriNo.Infrastructure;

namespace SelriNo.WinForms;

internal static class Ui
{
    public static readonly Color Background = Color.FromArgb(241, 244, 249);

    /// <summary>The screen's DPI, read once: Mono has no per-monitor DPI.</summary>
    public static readonly int Dpi = ReadDpi();

    private static int ReadDpi()
    {
        using var graphics = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(graphics.DpiX);
    }

    /// <summary>
    /// Width becomes a minimum; AutoSize lets translated text widen the button.
    /// </summary>
    public static Button Button(string text, EventHandler action, int width = 135)
    {
        var button = new Button
        {
            Text = AppText.T(text), Width = width, Height = 34, AutoSize = true,
            MinimumSize = new Size(width, 34), Margin = new Padding(4),
            FlatStyle = FlatStyle.System
        };
        button.Click += action;
        return button;
    }

    public static void Setup(Form form, string title, Size size)
    {
        using var iconStream = typeof(Ui).Assembly.GetManifestResourceStream(
                                   "SelriNo.Assets.ApplicationIcon.ico")
                               ?? throw new InvalidOperationException("The application icon resource is missing.");
        using var sourceIcon = new Icon(iconStream);
        // A clone is kept because the source icon and stream are disposed when Setup returns; the
        // clone is released with the form.
        var windowIcon = (Icon)sourceIcon.Clone();
        form.Icon = windowIcon;
        form.ShowIcon = true;
        form.Disposed += (_, _) => windowIcon.Dispose();
        form.Text = title;
        form.Size = size;
        form.MinimumSize = size;
        form.StartPosition = FormStartPosition.CenterParent;
        form.Font = new Font("Segoe UI", 10f);
        form.BackColor = Background;
        form.AutoScaleMode = AutoScaleMode.Dpi;
        // Translates once the whole tree exists, treating the texts as English.
        form.Shown += (_, _) => Localize(form, "en");
    }

    /// <summary>
    /// Translates a freshly constructed visual tree in place: texts, accessible
    /// names, list columns and combo box items.
    /// </summary>
    public static void Localize(Control root, string oldLanguage)
    {
        if (root.Tag as string == "DoNotLocalize") return;
        // A ComboBox (DropDownList) stores its selection as display text, and
        // replacing translated items changes that text before the assignment is
        // evaluated. Handle its items explicitly below instead.
        if (root is not ComboBox && root is not TextBoxBase or { Name: "LocalizedOutput" } &&
            (root is not Form || root.Tag as string != "DoNotLocalizeTitle"))
        {
            root.Text = AppText.Relocalize(root.Text, oldLanguage);
        }
        if (root.AccessibleName is not null)
            root.AccessibleName = AppText.Relocalize(root.AccessibleName, oldLanguage);
        if (root.AccessibleDescription is not null)
            root.AccessibleDescription = AppText.Relocalize(root.AccessibleDescription, oldLanguage);
        // Preserve the styled-size helpers: turning AutoSize on here would fight
        // MinimumSize and re-measure each button with the default font.
        if (root is Button b and
            not (DeviceIconButton or RecordButton or VideoFitButton))
        {
            b.AutoSize = true;
        }
        if (root is ListView lv)
        {
            foreach (ColumnHeader col in lv.Columns)
                col.Text = AppText.Relocalize(col.Text, oldLanguage);
        }
        if (root is ComboBox cb)
        {
            // Saved before items are replaced and restored after, because replacing an item can
            // change or clear the selection.
            var selectedIndex = cb.SelectedIndex;
            for (var i = 0; i < cb.Items.Count; i++)
                if (cb.Items[i] is string s)
                {
                    var translated = AppText.Relocalize(s, oldLanguage);
                    // Assigned only when the text changes, to avoid touching the item needlessly.
                    if (translated != s) cb.Items[i] = translated;
                }
            cb.SelectedIndex = selectedIndex;
        }
        foreach (Control child in root.Controls)
            Localize(child, oldLanguage);
        root.PerformLayout();
        root.Invalidate();
    }

    /// <summary>User-safe message mapping for every exception type we expect.</summary>
    public static string Error(Exception ex) => ex switch
    {
        OperationCanceledException => AppText.T("The operation timed out or was cancelled. Check the device and network connection."),
        System.Security.Cryptography.CryptographicException =>
            AppText.T("The saved password cannot be read by this Windows account. Re-enter it in Device Settings."),
        OnvifRequestException or RecordingException => AppText.T(ex.Message),
        HttpRequestException =>
            AppText.T("The ONVIF request failed. Check the service address, credentials, camera ONVIF setting and network connection."),
        InvalidDataException or ArgumentException or FileNotFoundException => AppText.T(ex.Message),
        UnauthorizedAccessException => AppText.T("Access was denied. Choose a writable video folder or check folder permissions."),
        IOException => AppText.T("The operation failed. Check device availability, storage space and folder permissions."),
        _ => AppText.F($"The operation could not be completed ({ex.GetType().Name}).")
    };

    public static void ShowError(IWin32Window owner, Exception ex)
    {
        MessageBox.Show(
            owner,
            Error(ex),
            "SelriNo",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Runs the action on the control's UI thread, or does nothing if the control is gone.
    /// </summary>
    public static void Dispatch(Control control, Action action)
    {
        // Suppress callbacks that arrive after the WinForms handle has been torn
        // down. BeginInvoke is used deliberately, not Invoke: a synchronous
        // cross-thread invocation during shutdown could deadlock; posting lets
        // the callback finish safely.
        if (control.IsDisposed || control.Disposing || !control.IsHandleCreated) return;
        try { control.BeginInvoke(() =>
        {
            // Checked again because the control can be disposed between posting and running.
            if (!control.IsDisposed && !control.Disposing) action();
        }); }
        catch (InvalidOperationException) { }
    }
}
