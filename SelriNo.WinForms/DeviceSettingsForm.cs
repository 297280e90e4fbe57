/*
 * Lets the user edit a saved camera, test it either through ONVIF profile discovery or a direct
 * RTSP stream, then play it or save it. The constructor builds a two-column layout and loads the
 * device's values. Any later edit to a connection field calls InvalidateConnection, which drops
 * the test result, so Play and Save stay disabled until TestAsync succeeds again. TestAsync
 * snapshots the fields into a ConnectionInput record, and RequireTestedInput compares that
 * snapshot with the current fields before PlayAsync or SaveAsync act. The shared busy flag and
 * UpdateButtons lock the controls during each awaited call, and the lifetime token cancels pending
 * work once the form closes.
 */
using SelriNo.Core;
using SelriNo.Infrastructure;

namespace SelriNo.WinForms;

sealed class DeviceSettingsForm : Form
{
    /// <summary>
    /// Supplies the values the form does not edit: Id, Uuid and StreamEnabled on save, the
    /// preferred profile token during an ONVIF test, and the model kept in direct mode.
    /// </summary>
    private readonly SavedDevice original;
    /// <summary>
    /// Called once with the rebuilt SavedDevice; the form does not persist anything itself.
    /// </summary>
    private readonly Action<SavedDevice> save;
    private readonly TextBox name = new(), address = new();
    private readonly ComboBox connectionMode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox rtspAddress = new();
    private readonly Button useValsalinRtsp;
    private readonly TextBox username = new() { Name = "cameraUsername", AccessibleName = AppText.T("Camera username") };
    private readonly TextBox password = new() { Name = "cameraPassword", AccessibleName = AppText.T("Camera password"), UseSystemPasswordChar = true };
    private readonly CheckBox showPassword = new() { Text = AppText.T("Show password"), AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly ComboBox profiles = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox status = new() { Name = "LocalizedOutput", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = AppText.T("Enter credentials, then test the connection. Stream profiles load after a successful test."), AccessibleName = AppText.T("Connection test result") };
    private readonly Button test;
    private readonly Button play;
    private readonly Button saveButton;
    /// <summary>
    /// Cancelled on FormClosing and in Dispose; after each await the methods check it and return,
    /// or stay silent on errors, instead of writing to a closing form.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set together with testedInput only after a successful test and cleared together with it;
    /// Play and Save need both to be non-null.
    /// </summary>
    private ConnectionInfo? connection;
    /// <summary>
    /// The client from the last ONVIF test, reused by SelectedStreamAsync for stream URLs; it is
    /// disposed on invalidation, on retest and in Dispose.
    /// </summary>
    private OnvifClient? connectionClient;
    private ConnectionInput? testedInput;
    private bool busy;
    /// <summary>
    /// Becomes true only after the save callback returns without throwing.
    /// </summary>
    public bool WasSaved { get; private set; }
    public DeviceSettingsForm(SavedDevice device, Action<SavedDevice> save)
    {
        original = device; this.save = save;
        Ui.Setup(this, AppText.T("ONVIF Device Settings"), new Size(850, 650));
        MaximizeBox = false;
        var fields = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 2, RowCount = 9 };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Row(AppText.T("Device name"), name, 0);
        Row(AppText.T("ONVIF address"), address, 1);
        connectionMode.Items.AddRange([AppText.T("ONVIF — discover stream profiles"), AppText.T("Direct RTSP — connect to video stream")]);
        Row(AppText.T("Connection method"), connectionMode, 2);
        var rtspRow = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        rtspRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        rtspRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Derives the RTSP address from the trimmed ONVIF address and switches to direct mode; the
        // status text is set last because setting the address and the mode raises
        // InvalidateConnection, which overwrites status first.
        rtspAddress.Dock = DockStyle.Fill; useValsalinRtsp = Ui.Button(AppText.T("Use Valsalin RTSP"), delegate { try { rtspAddress.Text = DirectStream.ValsalinAddress(address.Text.Trim()); connectionMode.SelectedIndex = 1; status.Text = AppText.T("Valsalin direct stream selected. Click Test Connection to verify the credentials and receive live video."); } catch (Exception ex) { status.Text = Ui.Error(ex); } }, 170);
        rtspRow.Controls.Add(rtspAddress, 0, 0); rtspRow.Controls.Add(useValsalinRtsp, 1, 0);
        Row(AppText.T("RTSP address"), rtspRow, 3);
        Row(AppText.T("Username"), username, 4);
        var passwordRow = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        passwordRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        passwordRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        password.Dock = DockStyle.Fill; passwordRow.Controls.Add(password, 0, 0); passwordRow.Controls.Add(showPassword, 1, 0);
        showPassword.CheckedChanged += delegate { password.UseSystemPasswordChar = !showPassword.Checked; };
        Row(AppText.T("Password"), passwordRow, 5);
        Row(AppText.T("Stream profile"), profiles, 6);
        fields.Controls.Add(new Label { Text = AppText.F($"ID: {device.Id:N}\nModel: {device.Model}"), Dock = DockStyle.Fill }, 0, 7);
        fields.SetColumnSpan(fields.GetControlFromPosition(0,7)!, 2);
        // Row styles are appended in row order, so this fixed 48-pixel style lands at index 7,
        // after the seven AutoSize styles that Row added for rows 0 to 6.
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        fields.Controls.Add(status, 0, 8);
        fields.SetColumnSpan(status, 2);
        // The status box in row 8 takes all remaining height.
        fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(fields);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(8) };
        test = Ui.Button(AppText.T("Test Connection"), async delegate { await TestAsync(); }, 135);
        play = Ui.Button(AppText.T("Play Stream"), async delegate { await PlayAsync(); }, 135);
        saveButton = Ui.Button(AppText.T("Save ONVIF Device"), async delegate { await SaveAsync(); }, 170);
        buttons.Controls.AddRange(new Control[] { test, play, saveButton });
        Controls.Add(buttons);
        // Values are loaded before the change handlers below are attached, so loading them does
        // not call InvalidateConnection and replace the initial hint.
        name.Text = device.Name; address.Text = device.ServiceUrl; connectionMode.SelectedIndex = device.ConnectionMode == CameraConnectionMode.DirectRtsp ? 1 : 0; rtspAddress.Text = device.DirectStreamUrl; username.Text = device.Username;
        // If the stored password cannot be unprotected, the box stays empty and the error appears
        // in status.
        try { password.Text = AppStore.Unprotect(device.ProtectedPassword); } catch (Exception ex) { status.Text = Ui.Error(ex); }
        foreach (var control in new TextBox[] { address, rtspAddress, username, password }) control.TextChanged += delegate { InvalidateConnection(); };
        connectionMode.SelectedIndexChanged += delegate { InvalidateConnection(); };
        // With no connection yet, Play and Save start disabled.
        UpdateButtons();
        FormClosing += delegate { lifetime.Cancel(); };

        void Row(string label, Control control, int row)
        {
            fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The label is capped at 220 pixels at 96 DPI and scaled; for example, at 144 DPI the
            // cap is 220 × 144 / 96 = 330 pixels.
            fields.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, MaximumSize = new Size((int)Math.Round(220 * Ui.Dpi / 96f), 0), Margin = new Padding(3, 8, 8, 8) }, 0, row);
            control.Dock = DockStyle.Fill;
            fields.Controls.Add(control, 1, row);
        }
    }
    private void InvalidateConnection()
    {
        connection = null;
        testedInput = null;
        connectionClient?.Dispose();
        connectionClient = null;
        profiles.Items.Clear();
        // The message depends on the mode now selected, because direct mode needs no profile
        // login.
        status.Text = connectionMode.SelectedIndex == 1 ? AppText.T("Direct RTSP uses the camera's stream and resolution. Click Test Connection; no ONVIF profile login is needed.") : AppText.T("Connection settings changed. Test again before saving. If Valsalin ONVIF login fails, choose Use Valsalin RTSP.");
        UpdateButtons();
    }
    private void UpdateButtons()
    {
        test.Enabled = !busy;
        play.Enabled = saveButton.Enabled = !busy && connection is not null && testedInput is not null;
        username.ReadOnly = password.ReadOnly = name.ReadOnly = address.ReadOnly = busy;
        // The RTSP address is editable only in direct mode, and profiles are selectable only in
        // ONVIF mode after a test.
        rtspAddress.ReadOnly = busy || connectionMode.SelectedIndex != 1;
        connectionMode.Enabled = showPassword.Enabled = useValsalinRtsp.Enabled = !busy;
        profiles.Enabled = !busy && connection is not null && connectionMode.SelectedIndex == 0;
    }
    private ConnectionInput CaptureInput()
    {
        // All fields except the password are trimmed; the password is kept exactly as typed, so
        // its spaces count both for login and in later equality checks.
        return new(connectionMode.SelectedIndex == 1 ? CameraConnectionMode.DirectRtsp : CameraConnectionMode.Onvif, address.Text.Trim(), rtspAddress.Text.Trim(), username.Text.Trim(), password.Text);
    }

    /// <summary>
    /// Builds a diagnostic line that never shows the password, only its length and warnings about
    /// whitespace or invisible characters.
    /// </summary>
    private static string DescribeAuthenticationInput(ConnectionInput input)
    {
        // Escape the username so invisible Unicode controls never make characters appear identical.
        var username = string.Concat(input.Username.Select(c => char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format ? $"\\u{(int)c:X4}" : c.ToString()));
        var result = AppText.F($"Authentication input: username = \"{username}\"; password = {input.Password.Length} character(s), passed unchanged.");
        if (input.Password.Length == 0) result += AppText.T(" The password textbox is empty.");
        // The length test guards the [0] and [^1] index reads against an empty string.
        if (input.Password.Length > 0 && (char.IsWhiteSpace(input.Password[0]) || char.IsWhiteSpace(input.Password[^1])))
            result += AppText.T(" Password includes leading/trailing whitespace.");
        if (input.Password.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format))
            result += AppText.T(" Password includes invisible/control characters.");
        return result;
    }
    private ConnectionInput RequireTestedInput()
    {
        // Record equality compares all five members, so changing anything after the test, even
        // only the password, throws here.
        if (testedInput is null || testedInput != CaptureInput()) throw new InvalidDataException(AppText.T("Connection settings changed. Test this connection again before saving or playing."));
        return testedInput;
    }
    private async Task TestAsync()
    {
        var input = CaptureInput();
        var inputDescription = DescribeAuthenticationInput(input);
        // State is cleared before the await, so Play and Save stay disabled while the test runs,
        // and the input description is shown at once.
        profiles.Items.Clear(); busy = true; connection = null; testedInput = null; UpdateButtons(); status.Text = inputDescription + "\r\n\r\n" + (input.Mode == CameraConnectionMode.DirectRtsp ? AppText.T("Testing RTSP credentials and waiting for video frames (up to 25 seconds)…") : AppText.T("Testing ONVIF connection…"));
        try
        {
            connectionClient?.Dispose(); connectionClient = null;
            // URL validation and the empty-username check throw into the catch below, which shows
            // the message with the input description.
            OnvifClient.ValidateServiceUrl(input.ServiceUrl);
            if (input.Username.Length == 0) throw new ArgumentException(AppText.T("Enter the camera's username before testing the connection."));
            ConnectionInfo info;
            if (input.Mode == CameraConnectionMode.DirectRtsp)
                info = await RtspPlayback.TestAsync(input.StreamUrl, input.Username, input.Password, lifetime.Token);
            else
            {
                connectionClient = new OnvifClient(input.Username, input.Password);
                // The saved profile token is passed as the preferred profile, with standard
                // resolution.
                info = await connectionClient.ConnectAsync(input.ServiceUrl, original.ProfileToken, ResolutionPreference.Standard, lifetime.Token);
            }
            // Returns without touching controls if the form is closing; finally still runs and
            // skips UpdateButtons once disposed.
            if (lifetime.IsCancellationRequested) return;
            // Direct mode also fills profiles from the test result, which SaveAsync needs because
            // it requires a selected MediaProfile.
            connection = info; testedInput = input; profiles.Items.Clear(); profiles.Items.AddRange(info.Profiles.Cast<object>().ToArray()); profiles.SelectedItem = info.SelectedProfile;
            status.Text = (input.Mode == CameraConnectionMode.DirectRtsp ? AppText.T("Direct RTSP succeeded: live video frames received. You can Play Stream or Save ONVIF Device. This connection uses the camera's current resolution.") : AppText.F($"Connected: {info.Manufacturer} {info.Model}. {info.Profiles.Count} profile(s) available.")) + "\r\n\r\n" + inputDescription;
        }
        catch (Exception ex) { if (!lifetime.IsCancellationRequested) status.Text = Ui.Error(ex) + (input.Mode == CameraConnectionMode.Onvif ? AppText.T("\r\n\r\nFor Valsalin IPCam, click Use Valsalin RTSP, then Test Connection to verify the video stream directly.") : "") + "\r\n\r\n" + inputDescription; }
        finally { busy = false; if (!IsDisposed) UpdateButtons(); }
    }
    /// <summary>
    /// Direct mode returns the stream URL found by the test; ONVIF mode asks the tested client for
    /// the selected profile's URL, passing the host of the service URL.
    /// </summary>
    private async Task<string> SelectedStreamAsync()
    {
        if (connection is null || profiles.SelectedItem is not MediaProfile profile) throw new InvalidOperationException();
        var input = RequireTestedInput();
        if (input.Mode == CameraConnectionMode.DirectRtsp) return connection.StreamUrl;
        return await connectionClient!.GetStreamUrlAsync(connection.MediaUrl, profile.Token, new Uri(input.ServiceUrl).Host, lifetime.Token);
    }
    private async Task PlayAsync()
    {
        // busy stays true while the modal playback window is open, so the settings cannot change
        // during playback.
        busy = true; UpdateButtons();
        // The playback form is disposed when its modal dialog returns.
        try { var input = RequireTestedInput(); var stream = await SelectedStreamAsync(); if (lifetime.IsCancellationRequested) return; using var playback = new PlaybackForm(name.Text, stream, true, input.Username, input.Password); playback.ShowDialog(this); }
        catch (Exception ex) { if (!lifetime.IsCancellationRequested) Ui.ShowError(this, ex); }
        finally { busy = false; if (!IsDisposed) UpdateButtons(); }
    }
    private async Task SaveAsync()
    {
        // Without a test result or a selected profile, Save does nothing.
        if (connection is null || profiles.SelectedItem is not MediaProfile profile) return;
        if (string.IsNullOrWhiteSpace(name.Text)) { status.Text = AppText.T("Enter a device name."); return; }
        busy = true; UpdateButtons();
        // The stream URL is fetched only to confirm it is still reachable and is then discarded.
        // Direct mode takes the host from the stream URL, clears the profile token, keeps the
        // original model and stores the selected profile's size; ONVIF mode empties the direct URL
        // and sets both sizes to 0.
        try { var input = RequireTestedInput(); await SelectedStreamAsync(); if (lifetime.IsCancellationRequested) return; var device = new SavedDevice { Id = original.Id, Uuid = original.Uuid, Name = name.Text.Trim(), ServiceUrl = input.ServiceUrl, StreamEnabled = original.StreamEnabled, IpAddress = new Uri(input.Mode == CameraConnectionMode.DirectRtsp ? connection.StreamUrl : input.ServiceUrl).Host, Model = input.Mode == CameraConnectionMode.DirectRtsp ? original.Model : connection.Model, Username = input.Username, ProtectedPassword = AppStore.Protect(input.Password), ProfileToken = input.Mode == CameraConnectionMode.DirectRtsp ? "" : profile.Token, ConnectionMode = input.Mode, DirectStreamUrl = input.Mode == CameraConnectionMode.DirectRtsp ? connection.StreamUrl : "", DirectStreamWidth = input.Mode == CameraConnectionMode.DirectRtsp ? profile.Width : 0, DirectStreamHeight = input.Mode == CameraConnectionMode.DirectRtsp ? profile.Height : 0 }; save(device); WasSaved = true; DialogResult = DialogResult.OK; Close(); }
        catch (Exception ex) { if (!lifetime.IsCancellationRequested) Ui.ShowError(this, ex); }
        finally { busy = false; if (!IsDisposed) UpdateButtons(); }
    }
    /// <summary>
    /// Cancels pending work before disposing the client it may be using.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { lifetime.Cancel(); connectionClient?.Dispose(); } base.Dispose(disposing); }
    /// <summary>
    /// A record, so the comparison in RequireTestedInput is by value across all five members.
    /// </summary>
    private sealed record ConnectionInput(CameraConnectionMode Mode, string ServiceUrl, string StreamUrl, string Username, string Password)
    {
        /// <summary>
        /// Replaces the generated record ToString, which would print the username and password.
        /// </summary>
        public override string ToString() => $"ConnectionInput {{ Mode = {Mode}, Credentials = [redacted] }}";
    }
}
