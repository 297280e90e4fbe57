/*
 * Shows one saved camera as a WinForms card: a LibVLC video view, or a placeholder when nothing
 * plays, under a header of name, address, state, audio and resolution labels, above a centred row
 * of action buttons. An outside caller runs TickAsync periodically; when the stream is enabled,
 * idle, not playing and past nextAttempt, it calls ConnectAsync, which builds a ConnectionInfo
 * from the direct RTSP URL or through ONVIF and starts playback. Player errors or end of stream
 * schedule the next retry. A one-permit semaphore serializes connecting, recording and stopping;
 * the busy flag set while it is held disables buttons. UpdateStatus recomputes labels, tooltips
 * and button states from the shared flags.
 */
using SelriNo.Core;
using SelriNo.Infrastructure;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;

namespace SelriNo.WinForms;

/// <summary>
/// Settings, gallery and delete clicks only raise events; the host decides what they do.
/// </summary>
internal sealed class DeviceCard : UserControl
{
    private readonly LibVLC vlc;
    private readonly MediaPlayer player;
    private readonly VideoView video;
    private readonly VideoOverlayButton fullScreenButton;
    private FullScreenVideoForm? fullScreenWindow;
    /// <summary>
    /// Records separately from playback, using the stream URL and password from the latest
    /// successful connect.
    /// </summary>
    private readonly VideoRecorder recorder = new();
    /// <summary>
    /// One permit. ConnectAsync tries it without waiting and skips the attempt if it is taken;
    /// recording and stopping wait for it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cancelled by ShutdownAsync and Dispose; its token goes to the ONVIF connect, recorder start
    /// and the gate wait in StartRecordingAsync.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds the video view and the placeholder stacked; UpdateStatus brings whichever applies to
    /// the front. It is also handed to the overlay button and the full-screen window.
    /// </summary>
    private readonly Panel videoSurface = new() { Dock = DockStyle.Fill, BackColor = Color.Black };
    private readonly Panel header = new() { Dock = DockStyle.Top, Height = 64 };
    /// <summary>
    /// AutoEllipsis is off so long names wrap; OnLayout measures the wrapped height and grows the
    /// header. UseMnemonic off shows ampersands in names literally.
    /// </summary>
    private readonly Label title = new() { AutoSize = false, AutoEllipsis = false, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label address = new() { ForeColor = Color.FromArgb(105, 116, 133), UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label stateBadge = new() { TextAlign = ContentAlignment.MiddleRight };
    private readonly Label audioBadge = new() { TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(105, 116, 133) };
    private readonly Label resolutionBadge = new() { Text = "—", TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false, ForeColor = Color.FromArgb(105, 116, 133) };
    /// <summary>
    /// Hidden until the recorder is recording or reports a status; only then does OnLayout give it
    /// a row.
    /// </summary>
    private readonly Label status = new() { Visible = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Panel placeholder = new() { Dock = DockStyle.Fill, BackColor = Color.Black, Padding = new Padding(16) };
    private readonly Label placeholderIcon = new()
    {
        Text = "\uE714",
        AutoSize = true,
        Dock = DockStyle.Fill,
        ForeColor = Color.FromArgb(110, 128, 150),
        TextAlign = ContentAlignment.MiddleCenter
    };
    private readonly Label placeholderTitle = new()
    {
        AutoSize = true,
        Dock = DockStyle.Fill,
        ForeColor = Color.FromArgb(230, 235, 243),
        TextAlign = ContentAlignment.MiddleCenter,
        Margin = new Padding(0, 8, 0, 4)
    };
    private readonly Label placeholderHint = new()
    {
        AutoSize = true,
        Dock = DockStyle.Fill,
        ForeColor = Color.FromArgb(155, 170, 190),
        TextAlign = ContentAlignment.MiddleCenter
    };
    private readonly VideoFitButton fitButton = new() { Dock = DockStyle.Fill, Margin = new Padding(2) };
    private readonly Font titleFont = new("Segoe UI", 10F, FontStyle.Bold);
    private readonly Font detailFont = new("Segoe UI", 9F);
    private readonly Font cameraIconFont = new("Segoe MDL2 Assets", 28F);
    private readonly DeviceIconButton power;
    private readonly DeviceIconButton mute;
    private readonly RecordButton record;
    private readonly ToolTip tips = new();
    /// <summary>
    /// Read through a function on each use, so changed retry, resolution and recording settings
    /// apply without rebuilding the card.
    /// </summary>
    private readonly Func<AppSettings> settings;
    /// <summary>
    /// Receives the device and the requested enabled value; ToggleAsync then reads
    /// Device.StreamEnabled back instead of trusting the request.
    /// </summary>
    private readonly Action<SavedDevice, bool> saveStreamState;
    /// <summary>
    /// Set by a successful ConnectAsync and cleared by StopAsync; StartRecordingAsync does nothing
    /// while it is null.
    /// </summary>
    private ConnectionInfo? connection;
    /// <summary>
    /// Unprotected again on every connect and reused when recording starts.
    /// </summary>
    private string password = "";
    /// <summary>
    /// DateTimeOffset.MinValue means "connect now": TickAsync connects at once and UpdateStatus
    /// shows Connecting.
    /// </summary>
    private DateTimeOffset nextAttempt;
    private string message = AppText.T("Waiting to connect…");
    private bool enabled = true;
    /// <summary>
    /// Starts true to match the player, which is created muted.
    /// </summary>
    private bool muted = true;
    private bool fillVideo;
    /// <summary>
    /// Last geometry applied to the player; null forces ApplyVideoFit to apply it again.
    /// </summary>
    private string? lastVideoGeometry;
    private bool showRecordingStatus;
    /// <summary>
    /// True only for the duration of ConnectAsync.
    /// </summary>
    private bool connecting;
    /// <summary>
    /// True from a successful Play request until Playing fires, an error arrives, or the stream is
    /// stopped.
    /// </summary>
    private bool openingStream;
    private bool busy;
    private bool closed;
    /// <summary>
    /// Lets OnLayout and ApplyVideoFit skip work once Dispose has released the player and fonts.
    /// </summary>
    private bool resourcesDisposed;
    public SavedDevice Device { get; private set; }
    public bool IsRecording => recorder.IsRecording;
    public bool IsBusy => busy;
    /// <summary>
    /// Recording start and its button require this, so a card that is off, closing, busy or not yet
    /// playing cannot record.
    /// </summary>
    public bool IsAvailable => !closed && enabled && player.IsPlaying && !busy;
    public event EventHandler? SettingsRequested;
    public event EventHandler? GalleryRequested;
    public event EventHandler? DeleteRequested;
    public DeviceCard(SavedDevice device, LibVLC vlc, Func<AppSettings> settings, Action<SavedDevice, bool> saveStreamState)
    {
        Device = device; this.vlc = vlc; this.settings = settings; this.saveStreamState = saveStreamState;
        // The card starts in whatever on/off state was saved for the device; when off, the first
        // message says so.
        enabled = device.StreamEnabled;
        if (!enabled) message = AppText.T("Stream off");
        BackColor = Color.White; Padding = new Padding(1); Margin = new Padding(6);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        title.Font = titleFont; title.Tag = address.Tag = "DoNotLocalize";
        address.Font = resolutionBadge.Font = audioBadge.Font = status.Font = detailFont;
        placeholderIcon.Font = cameraIconFont; placeholderTitle.Font = titleFont;
        header.Controls.AddRange([title, address, resolutionBadge, stateBadge, audioBadge, status]);
        // Created muted before the view is attached, so no audio plays until the user unmutes.
        player = new MediaPlayer(vlc) { Mute = true };
        video = new VideoView { Dock = DockStyle.Fill, BackColor = Color.Black, MediaPlayer = player };
        // Two 50% rows around three auto-sized rows keep the icon, title and hint centred
        // vertically.
        var placeholderLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
        placeholderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        placeholderLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        for (var i = 0; i < 3; i++) placeholderLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        placeholderLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        placeholderLayout.Controls.Add(placeholderIcon, 0, 1);
        placeholderLayout.Controls.Add(placeholderTitle, 0, 2);
        placeholderLayout.Controls.Add(placeholderHint, 0, 3);
        placeholder.Controls.Add(placeholderLayout);
        // Any click on the placeholder turns the stream on, but only while it is off and the card
        // is idle and open.
        foreach (Control placeholderControl in new Control[] { placeholder, placeholderLayout, placeholderIcon, placeholderTitle, placeholderHint })
            placeholderControl.Click += async (_, _) =>
            {
                if (!enabled && !busy && !closed) await ToggleAsync();
            };
        videoSurface.Controls.AddRange([video, placeholder]);
        videoSurface.SizeChanged += (_, _) =>
            placeholderIcon.Visible = videoSurface.ClientSize.Height >= 140F * Ui.Dpi / 96F;
        // In Fill mode the aspect ratio is the view's own size, so a resize produces a new
        // geometry string and is reapplied.
        video.SizeChanged += (_, _) => ApplyVideoFit();
        fitButton.Click += (_, _) => { fillVideo = !fillVideo; ApplyVideoFit(); UpdateStatus(); };
        Controls.Add(videoSurface);
        Controls.Add(header);
        // Gets a predicate for whether the card is still usable and the toggle to call when
        // clicked.
        fullScreenButton = new VideoOverlayButton(videoSurface, () => !closed && !IsDisposed, ToggleFullScreen);
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 46 };
        var buttons = new TableLayoutPanel { ColumnCount = 8, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
        // Column 4 is a fixed 12-pixel separator; the seven other columns share the width at 100/7
        // percent each, holding power, mute, record, gallery, settings, delete and fit.
        for (var i = 0; i < 8; i++) buttons.ColumnStyles.Add(i == 4 ? new ColumnStyle(SizeType.Absolute, 12) : new ColumnStyle(SizeType.Percent, 100F / 7));
        buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        bar.Controls.Add(buttons);
        void layoutActionButtons(object? sender, EventArgs args)
        {
            // Caps the button row at 348 pixels scaled by DPI and centres it; a 500-pixel bar at
            // 96 DPI gives width 348 at x = 76.
            var width = Math.Min(bar.ClientSize.Width, (int)Math.Round(348 * Ui.Dpi / 96F));
            buttons.SetBounds((bar.ClientSize.Width - width) / 2, 0, width, bar.ClientSize.Height);
        }

        bar.SizeChanged += layoutActionButtons;
        power = Icon("\uE7E8", AppText.T("Turn stream on/off"), async (_, _) => await ToggleAsync());
        mute = Icon("\uE74F", AppText.T("Unmute device audio"), (_, _) => ToggleMute());
        record = new RecordButton(false) { Dock = DockStyle.Fill, Margin = new Padding(2) };
        tips.SetToolTip(record, AppText.T("Start recording"));
        // Errors from starting or stopping a recording are shown to the user instead of escaping
        // the async handler.
        record.Click += async (_, _) =>
        {
            try
            {
                if (recorder.IsRecording) await StopRecordingAsync();
                else await StartRecordingAsync();
            }
            catch (Exception exception) { Ui.ShowError(this, exception); }
        };
        var deleteButton = Icon("\uE74D", AppText.T("Delete device from list"), (_, _) => DeleteRequested?.Invoke(this, EventArgs.Empty));
        deleteButton.ForeColor = Color.Firebrick;
        buttons.Controls.Add(power, 0, 0);
        buttons.Controls.Add(mute, 1, 0);
        buttons.Controls.Add(record, 2, 0);
        buttons.Controls.Add(Icon("\uE8B9", AppText.T("Device video gallery"), (_, _) => GalleryRequested?.Invoke(this, EventArgs.Empty)), 3, 0);
        buttons.Controls.Add(Icon("\uE713", AppText.T("Device settings"), (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty)), 5, 0);
        buttons.Controls.Add(deleteButton, 6, 0);
        buttons.Controls.Add(fitButton, 7, 0);
        // Draws the separator in column 4 as a vertical line inset 10 pixels from top and bottom.
        buttons.CellPaint += (_, e) =>
        {
            if (e.Column != 4) return;
            using var pen = new Pen(Color.FromArgb(225, 230, 237));
            var x = e.CellBounds.Left + e.CellBounds.Width / 2;
            e.Graphics.DrawLine(pen, x, e.CellBounds.Top + 10, x, e.CellBounds.Bottom - 10);
        };
        Controls.Add(bar);
        // Docking lays out controls from back to front, so the fill surface must be frontmost to
        // get the space left after the header and bar.
        videoSurface.BringToFront();
        // Sizes the button row once now, since the bar may not raise SizeChanged before first
        // display.
        layoutActionButtons(this, EventArgs.Empty);
        // Header height depends on the wrapped title and the resolution label height, so text
        // changes trigger a new layout.
        title.TextChanged += (_, _) => PerformLayout();
        resolutionBadge.TextChanged += (_, _) => PerformLayout();
        title.Text = Device.Name; address.Text = Device.IpAddress;
        // Once playback starts, the current mute choice is reapplied, the opening state ends, and
        // the geometry cache is cleared so fit is applied to the new stream.
        player.Playing += (_, _) => Ui.Dispatch(this, () => { if (!closed) { player.Mute = muted; openingStream = false; lastVideoGeometry = null; ApplyVideoFit(); UpdateStatus(); } });
        player.Vout += (_, _) => Ui.Dispatch(this, () => { lastVideoGeometry = null; ApplyVideoFit(); UpdateStatus(); });
        // Errors and end of stream are both treated as an interruption and retried.
        player.EncounteredError += (_, _) => Ui.Dispatch(this, StreamInterrupted);
        player.EndReached += (_, _) => Ui.Dispatch(this, StreamInterrupted);
        UpdateStatus();
    }

    /// <summary>
    /// Positions header children by hand: title and state badge on the first row, address,
    /// resolution and audio on the second, and the recording status on a third row only when shown.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        if (!resourcesDisposed && title is not null && header is not null)
        {
            var scale = Ui.Dpi / 96F;

            var side = (int)Math.Round(10 * scale);
            // The badge is at least 106 scaled pixels, or the measured width of the "Unavailable"
            // label if wider.
            var badgeWidth = Math.Max((int)Math.Round(106 * scale),
                TextRenderer.MeasureText(AppText.T("● Unavailable"), stateBadge.Font).Width);
            // Example at 96 DPI, width 400, padding 2: side 10, title width 400 − 2 − 30 − 106 =
            // 262. Minimum 1 keeps bounds valid when very narrow.
            var titleWidth = Math.Max(1, ClientSize.Width - Padding.Horizontal - 3 * side - badgeWidth);
            var titleHeight = Math.Max(title.Font.Height,
                title.GetPreferredSize(new Size(titleWidth, 0)).Height);
            title.SetBounds(side, side, titleWidth, titleHeight);
            var badgeX = Math.Max(side, ClientSize.Width - Padding.Horizontal - side - badgeWidth);
            stateBadge.SetBounds(badgeX, side, badgeWidth, title.Font.Height + 2);
            var labelWidth = Math.Max(1, ClientSize.Width - Padding.Horizontal - 2 * side);
            // Audio takes at most a third and address at most two fifths of the row; resolution
            // gets the remainder less one gap.
            var audioWidth = Math.Min(labelWidth / 3,
                TextRenderer.MeasureText(AppText.T("Audio on"), audioBadge.Font).Width + side);
            var addressWidth = Math.Min(labelWidth * 2 / 5,
                TextRenderer.MeasureText(address.Text, address.Font).Width);
            var resolutionWidth = Math.Max(1, labelWidth - addressWidth - audioWidth - side);
            var labelHeight = Math.Max(address.Font.Height + (int)Math.Round(4 * scale),
                resolutionBadge.GetPreferredSize(new Size(resolutionWidth, 0)).Height);
            var statusHeight = showRecordingStatus ? status.Font.Height + side / 2 : 0;
            // Header is never below 62 scaled pixels, and grows for a wrapped title or the status
            // row.
            var headerHeight = Math.Max((int)Math.Ceiling(62 * scale),
                titleHeight + labelHeight + statusHeight + 2 * side);
            // Set only on change, since assigning Height relayouts the card.
            if (header.Height != headerHeight) header.Height = headerHeight;
            var details = side + titleHeight;
            address.SetBounds(side, details, addressWidth, labelHeight);
            audioBadge.SetBounds(side + labelWidth - audioWidth, details, audioWidth, labelHeight);
            resolutionBadge.SetBounds(side + addressWidth + side / 2, details, resolutionWidth, labelHeight);
            status.SetBounds(side, details + labelHeight, labelWidth, statusHeight);
        }
        base.OnLayout(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var border = new Pen(Color.FromArgb(216, 224, 234));
        // One-pixel border inside the control edge; Max keeps the rectangle valid at zero size.
        e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
    }

    /// <summary>
    /// Fit clears the aspect ratio; Fill sets it to the view's pixel ratio so the image is
    /// stretched to the whole view. Skipped until playback runs and the view has size.
    /// </summary>
    private void ApplyVideoFit()
    {
        if (closed || resourcesDisposed || !player.IsPlaying || video.ClientSize.Width < 1 ||
            video.ClientSize.Height < 1) return;
        var ratio = fillVideo
            ? $"{video.ClientSize.Width}:{video.ClientSize.Height}"
            : string.Empty;
        var geometry = fillVideo ? "Fill:" + ratio : "Fit";
        // Unchanged geometry is not reapplied, so Fit mode ignores resizes.
        if (lastVideoGeometry == geometry) return;
        // Scale and crop are reset before the new ratio is set; scale 0 then lets LibVLC size the
        // video to the window.
        player.Scale = 1F; player.CropGeometry = ""; player.CropGeometry = "0+0+0+0";
        player.AspectRatio = ratio; player.Scale = 0F; lastVideoGeometry = geometry;
    }

    private DeviceIconButton Icon(string glyph, string tooltip, EventHandler action)
    {
        var b = new DeviceIconButton { Glyph = glyph, Dock = DockStyle.Fill, Margin = new Padding(2) };
        b.Click += action;
        // The accessible name doubles as tooltip text, which RefreshLanguage reapplies from it.
        b.AccessibleName = tooltip;
        tips.SetToolTip(b, tooltip);
        return b;
    }
    public async Task TickAsync()
    {
        if (closed) return;
        UpdateStatus();
        // Connects only when enabled, idle, not playing and the retry time has come; ConnectAsync
        // itself also drops the call if the gate is taken.
        if (enabled && !busy && !player.IsPlaying && DateTimeOffset.UtcNow >= nextAttempt) await ConnectAsync();
    }
    private void ScheduleRetry() =>
        nextAttempt = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(settings().ConnectionRetrySeconds, 10, 86400));
    private void StreamInterrupted()
    {
        // Interruptions after shutdown or while off are ignored so they cannot schedule a
        // reconnect.
        if (closed || !enabled) return;
        openingStream = false;
        message = AppText.T("Stream unavailable; retrying…");
        ScheduleRetry();
        UpdateStatus();
    }
    public void RefreshRetryInterval()
    {
        // Restarts the countdown from now with the current setting, only while a reconnect is
        // pending.
        if (enabled && !player.IsPlaying) ScheduleRetry();
    }
    public void RefreshLanguage(string oldLanguage)
    {
        // Tooltips for buttons are rebuilt recursively from their accessible names, which
        // Ui.Localize is given the chance to update first.
        void RefreshTips(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is Button && !string.IsNullOrEmpty(child.AccessibleName))
                    tips.SetToolTip(child, child.AccessibleName);
                RefreshTips(child);
            }
        }

        // The stored message is translated again as well, since it is shown in tooltips.
        message = AppText.Relocalize(message, oldLanguage);
        Ui.Localize(this, oldLanguage);
        RefreshTips(this);
        UpdateStatus();
        PerformLayout();
    }
    private void UpdateStatus()
    {
        if (closed) return;
        var playing = player.IsPlaying;
        // Waiting covers a running connect, a never-scheduled attempt, or an opened stream whose
        // retry deadline has not passed. After Play succeeds with a 30-second retry, the badge
        // shows Connecting until Playing fires or 30 seconds elapse.
        var waiting = enabled && !playing && (connecting || nextAttempt == DateTimeOffset.MinValue ||
            (openingStream && DateTimeOffset.UtcNow < nextAttempt));
        // Rounded up and never negative: 4.2 seconds left shows 5.
        var seconds = Math.Max(0, (int)Math.Ceiling((nextAttempt - DateTimeOffset.UtcNow).TotalSeconds));
        stateBadge.Text = playing ? AppText.T("● Live") : !enabled ? AppText.T("● Off") : waiting ? AppText.T("● Connecting") : AppText.T("● Unavailable");
        stateBadge.ForeColor = playing ? Color.FromArgb(24, 128, 84) : !enabled ? Color.FromArgb(110, 120, 135) : waiting ? Color.FromArgb(157, 106, 11) : Color.FromArgb(184, 58, 58);
        audioBadge.Text = muted ? AppText.T("Muted") : AppText.T("Audio on");
        uint width = 0, height = 0;
        if (playing)
        {
            // Asks LibVLC for the first video track's size; if not yet known, the selected ONVIF
            // profile's size is shown instead.
            player.Size(0, ref width, ref height);
            if (width == 0 || height == 0)
            {
                var profile = connection?.SelectedProfile;
                if (profile is not null && profile.Width > 0 && profile.Height > 0)
                {
                    width = (uint)profile.Width; height = (uint)profile.Height;
                }
            }
        }
        var sourceText = Device.ConnectionMode == CameraConnectionMode.DirectRtsp ? AppText.T("Direct RTSP") : "ONVIF";
        var dimensions = width > 0 && height > 0 ? $"{width} × {height}" : "—";
        resolutionBadge.Text = dimensions + " · " + sourceText;
        tips.SetToolTip(resolutionBadge, width > 0 && height > 0
            ? AppText.F($"Live stream: {resolutionBadge.Text}")
            : AppText.F($"{sourceText} · Stream resolution is available when live"));
        video.Visible = playing;
        placeholder.Visible = !playing;
        // While not playing, the placeholder text follows the same off / connecting / unavailable
        // choice as the state badge.
        if (!playing)
        {
            placeholderTitle.Text = !enabled ? AppText.T("Stream off") : waiting ? AppText.T("Connecting to camera…") : AppText.T("Camera unavailable");
            placeholderHint.Text = !enabled ? AppText.T("Click Play to connect") : waiting ? AppText.T("Opening the live stream") : seconds > 0 ? AppText.F($"Retrying in {seconds} seconds") : AppText.T("Waiting to reconnect");
            placeholder.Cursor = !enabled ? Cursors.Hand : Cursors.Default;
            placeholder.BringToFront();
        }
        else video.BringToFront();
        fitButton.FillVideo = fillVideo;
        fitButton.AccessibleName = fillVideo ? AppText.T("Fill video — click to show entire image") : AppText.T("Fit video — click to fill view");
        tips.SetToolTip(fitButton, fillVideo
            ? AppText.T("Fill: stretches the whole image without cropping; proportions may change. Click for Fit.")
            : AppText.T("Fit: shows the whole image in its original proportions; black bars may appear. Click for Fill."));
        // The full-screen button stays usable while a window is open so it can be closed,
        // otherwise only when idle.
        if (!fullScreenButton.IsDisposed) fullScreenButton.SetState(fullScreenWindow is not null, fullScreenWindow is not null || !busy);
        power.Glyph = enabled ? "\uE7E8" : "\uE768";
        power.AccessibleName = enabled ? AppText.T("Turn stream off") : AppText.T("Turn stream on");
        tips.SetToolTip(power, power.AccessibleName);
        mute.Glyph = muted ? "\uE74F" : "\uE767";
        mute.AccessibleName = muted ? AppText.T("Unmute device audio") : AppText.T("Mute device audio");
        tips.SetToolTip(mute, mute.AccessibleName);
        mute.ForeColor = muted ? Color.DimGray : Color.RoyalBlue;
        mute.Enabled = !busy;
        record.Recording = recorder.IsRecording;
        tips.SetToolTip(record, recorder.IsRecording ? AppText.T("Stop recording") : AppText.T("Start recording"));
        // Power and record follow busy; a record button that is not recording also needs
        // IsAvailable, while a recording can always be stopped when idle.
        power.Enabled = record.Enabled = !busy;
        if (!recorder.IsRecording) record.Enabled = !busy && IsAvailable;
        var streamStatus = playing ? AppText.T("Live") : !enabled ? AppText.T("Stream off") : waiting ? AppText.T("Connecting…") : seconds > 0 ? AppText.F($"Retry in {seconds}s") : AppText.T("Waiting to reconnect");
        // Elapsed recording time as hours, minutes and seconds; otherwise the recorder's status
        // text, which may be empty.
        status.Text = recorder.IsRecording ? $"● REC {DateTimeOffset.Now - recorder.StartedAt:hh\\:mm\\:ss}" : AppText.T(recorder.Status);
        var hasStatus = recorder.IsRecording || recorder.Status.Length > 0;
        status.Visible = hasStatus;
        // Relayout only when the status row appears or disappears, since its height enters the
        // header height.
        if (showRecordingStatus != hasStatus)
        {
            showRecordingStatus = hasStatus;
            PerformLayout();
        }
        status.ForeColor = recorder.IsRecording ? Color.Firebrick : Color.FromArgb(100, 112, 130);
        // Tooltips combine stream state, the last message and the recorder status, one per line.
        tips.SetToolTip(status, playing ? status.Text : $"{streamStatus}\n{message}\n{recorder.Status}");
        tips.SetToolTip(stateBadge, $"{streamStatus}\n{(playing ? sourceText : message)}\n{recorder.Status}");
        tips.SetToolTip(title, Device.Name);
        tips.SetToolTip(address, Device.IpAddress);
    }
    /// <summary>
    /// A second click closes the open window. Otherwise ShowDialog blocks until the window closes,
    /// and the finally block restores the button whether it closed normally or failed.
    /// </summary>
    private void ToggleFullScreen()
    {
        if (closed) return;
        if (fullScreenWindow is not null) { fullScreenWindow.Close(); return; }
        if (busy) return;
        var owner = FindForm();
        if (owner is null) return;
        try
        {
            fullScreenButton.Hide();
            // The using disposes the window once ShowDialog returns.
            using var window = new FullScreenVideoForm(Device.Name, videoSurface);
            fullScreenWindow = window;
            fullScreenButton.SetState(true, true);
            window.ShowDialog(owner);
        }
        catch (Exception exception)
        {
            if (!closed) Ui.ShowError(this, exception);
        }
        finally
        {
            fullScreenWindow = null;
            if (!closed && !IsDisposed && !fullScreenButton.IsDisposed)
            {
                fullScreenButton.SetState(false, !busy);
                fullScreenButton.RefreshPlacement();
            }
        }
    }
    private void ToggleMute()
    {
        if (closed || busy) return;
        try
        {
            // The player is changed before the field, so if setting Mute throws, the stored state
            // is left as it was.
            var nowMuted = !muted;
            player.Mute = nowMuted;
            muted = nowMuted;
            UpdateStatus();
        }
        catch (Exception exception) { Ui.ShowError(this, exception); }
    }
    private async Task ConnectAsync()
    {
        // WaitAsync(0) returns false at once when another operation holds the gate, so overlapping
        // ticks skip rather than queue.
        if (!await gate.WaitAsync(0)) return;
        busy = true;
        connecting = true;
        message = AppText.T("Connecting…");
        UpdateStatus();
        try
        {
            password = AppStore.Unprotect(Device.ProtectedPassword);
            ConnectionInfo info;
            if (Device.ConnectionMode == CameraConnectionMode.DirectRtsp)
                info = DirectStream.Connection(Device.DirectStreamUrl, Device.DirectStreamWidth, Device.DirectStreamHeight);
            else
            {
                using var onvif = new OnvifClient(Device.Username, password);
                info = await onvif.ConnectAsync(Device.ServiceUrl, Device.ProfileToken, settings().Resolution, lifetime.Token);
            }
            // If the card was closed or turned off during the await, playback is not started; the
            // finally block still releases the gate.
            if (closed || !enabled) return;
            connection = info;
            openingStream = true;
            using var media = RtspPlayback.CreateMedia(vlc, info.StreamUrl, Device.Username, password);
            // Captured before moving to the thread pool so the worker uses the value at this
            // moment.
            var muteOnStart = muted;

            // Stop and Play run off the UI thread; a false result from Play becomes an exception
            // so the catch block schedules a retry.
            if (!await Task.Run(() => { player.Stop(); player.Mute = muteOnStart; return player.Play(media); }))
                throw new InvalidDataException(AppText.T("The live stream could not be opened."));
            // Sets a deadline for the stream to start: if Playing has not fired by then, TickAsync
            // reconnects.
            ScheduleRetry();
            message = AppText.T("Opening stream…");
        }
        catch (Exception exception)
        {
            // After a failure the message shows the error and a retry is scheduled, unless the
            // card is closing.
            if (!closed) { openingStream = false; message = Ui.Error(exception); ScheduleRetry(); }
        }
        finally { connecting = false; busy = false; gate.Release(); UpdateStatus(); }
    }
    private async Task ToggleAsync()
    {
        if (busy || closed) return;
        try
        {
            // Persists the flipped state first; enabled then takes whatever the saved device now
            // holds.
            saveStreamState(Device, !enabled);
            enabled = Device.StreamEnabled;
            if (!enabled)
            {
                await StopAsync();
                message = AppText.T("Stream off");
                return;
            }
            // Clears the retry time so the card shows Connecting while the immediate attempt runs.
            nextAttempt = DateTimeOffset.MinValue;
            await ConnectAsync();
        }
        catch (Exception exception) { Ui.ShowError(this, exception); }
        finally { UpdateStatus(); }
    }
    public async Task StartRecordingAsync()
    {
        // Checked before waiting for the gate; returns quietly if not live, not connected, or
        // already recording.
        if (!IsAvailable || connection is null || recorder.IsRecording) return;
        await gate.WaitAsync(lifetime.Token);
        busy = true;
        UpdateStatus();
        try
        {
            // Any previous recorder session is stopped first, with false where StopRecordingAsync
            // passes true.
            await recorder.StopAsync(false);
            await recorder.StartAsync(Device, connection.StreamUrl, password, settings(), lifetime.Token);
        }
        finally { busy = false; gate.Release(); UpdateStatus(); }
    }
    public async Task StopRecordingAsync()
    {
        // Waits without a token, so a stop still runs after the lifetime is cancelled.
        await gate.WaitAsync();
        busy = true;
        UpdateStatus();
        try { await recorder.StopAsync(true); }
        finally { busy = false; gate.Release(); UpdateStatus(); }
    }
    public async Task StopAsync()
    {
        await gate.WaitAsync();
        busy = true;
        UpdateStatus();
        try
        {
            // Recording is stopped before the player, and the player is stopped off the UI thread.
            await recorder.StopAsync(true);
            await Task.Run(player.Stop);
            connection = null;
            openingStream = false;
            message = enabled ? AppText.T("Waiting to connect…") : AppText.T("Stream off");
            // A card that is still enabled reconnects on the next tick.
            nextAttempt = DateTimeOffset.MinValue;
        }
        finally { busy = false; gate.Release(); UpdateStatus(); }
    }
    /// <summary>
    /// Stops the current stream, shows the new device's name and address, and reconnects at once if
    /// the stream is on.
    /// </summary>
    public async Task ReplaceAsync(SavedDevice device)
    {
        await StopAsync();
        Device = device;
        title.Text = Device.Name; address.Text = Device.IpAddress; PerformLayout();
        nextAttempt = DateTimeOffset.MinValue;
        if (enabled) await ConnectAsync();
    }
    public async Task ShutdownAsync()
    {
        // Set first so event handlers, UpdateStatus and retries stop acting; StopAsync then stops
        // recording and playback.
        closed = true;
        lifetime.Cancel();
        if (!fullScreenButton.IsDisposed) fullScreenButton.Hide();
        fullScreenWindow?.Close();
        await StopAsync();
    }
    protected override void Dispose(bool disposing)
    {
        // Runs once; the video view is detached from the player before the player is disposed.
        if (disposing && !resourcesDisposed)
        {
            resourcesDisposed = true;
            closed = true;
            lifetime.Cancel();
            fullScreenWindow?.Close();
            fullScreenButton.Dispose();
            video.MediaPlayer = null;
            player.Dispose(); tips.Dispose(); titleFont.Dispose(); detailFont.Dispose(); cameraIconFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
