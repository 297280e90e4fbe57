/*
 * Edits the application settings in a two-column table, starting from the current values clamped
 * into each editor's range. Save validates the video folder, creates it and proves it writable
 * with a temporary file. It then builds Result from the edited values plus the fields this form
 * does not edit, copied from current, and closes with OK. Any failure is shown as a message and
 * the dialog stays open, so Result is set only after a successful Save.
 */
using SelriNo.Core;
using SelriNo.Infrastructure;

namespace SelriNo.WinForms;

internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Set only by a successful Save; read it only after DialogResult.OK.
    /// </summary>
    public AppSettings Result { get; private set; } = null!;

    public SettingsForm(AppSettings current)
    {
        Ui.Setup(this, AppText.T("Application Settings"), new Size(790, 540));
        MaximizeBox = false;
        var fields = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            ColumnCount = 2,
            RowCount = 7
        };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var duration = new NumericUpDown
        {
            Minimum = 10, Maximum = 86400, Value = Math.Clamp(current.ClipSeconds, 10, 86400),
            Dock = DockStyle.Fill
        };
        var retry = new NumericUpDown
        {
            Minimum = 10, Maximum = 86400,
            Value = Math.Clamp(current.ConnectionRetrySeconds, 10, 86400),
            Dock = DockStyle.Fill,
            AccessibleName = AppText.T("Connection retry interval in seconds")
        };
        var resolution = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill
        };
        // The item order must match the ResolutionPreference values, because the index is cast to
        // and from that enum; out-of-range values select the nearest end item.
        resolution.Items.AddRange([
            AppText.T("Standard (saved camera profile)"), AppText.T("HD (1280×720)"),
            "640×480", "1920×1080"
        ]);
        resolution.SelectedIndex = Math.Clamp((int)current.Resolution, 0, 3);
        var folder = new TextBox { Text = current.VideoFolder, Dock = DockStyle.Fill };
        var maximumStorage = new NumericUpDown
        {
            Minimum = AppSettings.MinimumStorageGb,
            Maximum = AppSettings.MaximumStorageGbAllowed,
            Value = Math.Clamp(current.MaximumStorageGb, AppSettings.MinimumStorageGb, AppSettings.MaximumStorageGbAllowed),
            DecimalPlaces = 1,
            Increment = 1,
            ThousandsSeparator = true,
            Dock = DockStyle.Fill,
            AccessibleName = AppText.T("Maximum Storage in GB")
        };
        // Adds an auto-sized row with the label in column 0 and the editor in column 1; the label
        // wraps at 240 pixels scaled by DPI, so 360 at 144 DPI.
        void addInput(string label, Control input, int row)
        {
            fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            fields.Controls.Add(new Label
            {
                Text = label, AutoSize = true, Anchor = AnchorStyles.Left,
                MaximumSize = new Size((int)Math.Round(240 * Ui.Dpi / 96.0), 0),
                Margin = new Padding(3, 8, 8, 8)
            }, 0, row);
            fields.Controls.Add(input, 1, row);
        }
        addInput(AppText.T("Clip length (seconds)"), duration, 0);
        addInput(AppText.T("Video resolution"), resolution, 1);
        addInput(AppText.T("Video root folder"), folder, 2);
        var browse = Ui.Button(AppText.T("Choose folder…"), (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                SelectedPath = folder.Text, Description = AppText.T("Choose the video root folder")
            };
            if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
        }, 155);
        // The folder button takes row 3 of column 1. Row styles are added in row order, so its
        // fixed 42-pixel style must be added between rows 2 and 4.
        fields.Controls.Add(browse, 1, 3);
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        addInput(AppText.T("Maximum Storage (GB)"), maximumStorage, 4);
        addInput(AppText.T("Retry interval (seconds)"), retry, 5);
        // Row 6 takes the remaining height for the explanation label, which spans both columns and
        // is found again by its table position.
        fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        fields.Controls.Add(new Label
        {
            Text = AppText.T("Before each recording, oldest completed videos in this folder and its subfolders are permanently deleted when usage exceeds Maximum Storage.\n") +
                   AppText.T("Active/incomplete clips are protected. 1 GB = 1,000,000,000 bytes.\n") +
                   AppText.T("The check runs at recording start; ongoing recordings can exceed the limit.\n") +
                   AppText.T("Resolution selects ONVIF profiles. Direct RTSP uses the camera's resolution."),
            Dock = DockStyle.Fill
        }, 0, 6);
        fields.SetColumnSpan(fields.GetControlFromPosition(0, 6)!, 2);
        Controls.Add(fields);
        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft
        };
        bottom.Controls.Add(Ui.Button(AppText.T("Save"), (_, _) =>
        {
            try
            {
                // Invalid roots throw here and are reported by the catch below.
                var root = VideoStorageManager.ValidateRoot(folder.Text.Trim());
                Directory.CreateDirectory(root);
                // Creating and disposing a uniquely named file proves write access; DeleteOnClose
                // removes it, and a failure reaches the catch.
                using (new FileStream(Path.Combine(root, $".valsalin-write-check-{Guid.NewGuid():N}"),
                           FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }
                // Language, layout and window size and state are copied from current so that
                // saving does not reset them.
                Result = new AppSettings
                {
                    ClipSeconds = (int)duration.Value,
                    Resolution = (ResolutionPreference)resolution.SelectedIndex,
                    LanguageCode = current.LanguageCode,
                    ConnectionRetrySeconds = (int)retry.Value,
                    MaximumStorageGb = maximumStorage.Value,
                    VideoFolder = root,
                    Layout = current.Layout, WindowWidth = current.WindowWidth,
                    WindowHeight = current.WindowHeight, Maximized = current.Maximized
                };
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { Ui.ShowError(this, ex); }
        }));
        // Closes without setting Result or an OK result.
        bottom.Controls.Add(Ui.Button(AppText.T("Cancel"), (_, _) => Close()));
        Controls.Add(bottom);
    }
}
