/*
 * Main window for a set of saved camera devices. It keeps one DeviceCard per entry in
 * data.Devices, keyed by Id, and lays the cards out as a paged grid or a scrolling list. Toolbar
 * commands scan, record, switch layout, edit settings, page and change language. Each command
 * mutates data, calls store.Save and restores the old value if saving throws. The flags
 * commandBusy, editing and closing stop commands from overlapping, and a one-second timer
 * refreshes the summary, storage usage and each card. Closing is cancelled once, cards are shut
 * down asynchronously, window bounds are saved, and then Close runs again with mayClose set.
 */
using SelriNo.Core;
using SelriNo.Infrastructure;
using LibVLCSharp.Shared;

namespace SelriNo.WinForms;

internal sealed class MainForm : Form
{
    private readonly AppStore store;
    private readonly AppData data;
    /// <summary>
    /// One LibVLC instance is handed to every card built in SyncCards, and Dispose frees it after
    /// the cards.
    /// </summary>
    private readonly LibVLC vlc = new("--no-video-title-show", "--no-interact", "--quiet");
    /// <summary>
    /// Paging and grid placement in ArrangeCards follow the enumeration order of this dictionary's
    /// Values.
    /// </summary>
    private readonly Dictionary<Guid, DeviceCard> cards = [];
    private readonly TableLayoutPanel grid = new() { Dock = DockStyle.Fill, BackColor = Ui.Background };
    private readonly Panel content = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly ToolStripStatusLabel summary = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft }, storageStatus = new() { Text = AppText.T("Videos: checking…"), BorderSides = ToolStripStatusLabelBorderSides.Left };
    /// <summary>
    /// Cancelled when closing begins and again in Dispose, so a storage scan still running is told
    /// to stop.
    /// </summary>
    private readonly CancellationTokenSource storageLifetime = new();
    private readonly StatusStrip statusBar = new()
    {
        Dock = DockStyle.Bottom,
        SizingGrip = false,
        ShowItemToolTips = true,
        Padding = new Padding(10, 5, 10, 5)
    };
    private readonly Label pageLabel = new() { AutoSize = true, Padding = new Padding(6, 10, 6, 0) };
    private readonly FlowLayoutPanel toolbar = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(8),
        WrapContents = true,
        BackColor = Color.White
    };
    private readonly Dictionary<DeviceLayout, Button> layoutButtons = [];
    private readonly ContextMenuStrip languageMenu = new();
    private readonly Button languageButton;
    private readonly TableLayoutPanel menuBar = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 2,
        RowCount = 1,
        BackColor = Color.White
    };
    private readonly RecordButton globalRecord;
    private readonly Button applicationSettings, previous, next;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private int page;
    /// <summary>
    /// commandBusy covers device removal and record-all, editing covers open dialogs, closing is
    /// set on the first close attempt, mayClose lets the second Close through, and
    /// resourcesDisposed makes Dispose run its body once.
    /// </summary>
    private bool commandBusy, closing, mayClose, editing, resourcesDisposed;
    /// <summary>
    /// Latest removal task, kept so OnClosing can await it before shutting the cards down.
    /// </summary>
    private Task? deviceRemoval;
    private string operationStatus = "";
    private bool storageBusy;
    /// <summary>
    /// Storage scans run at most once a minute, and DateTimeOffset.MinValue makes the next tick
    /// scan at once.
    /// </summary>
    private DateTimeOffset nextStorageRefresh;
    /// <summary>
    /// Folder that storageBytes and storageFailed describe, compared in OpenSettingsAsync to tell
    /// when they are stale.
    /// </summary>
    private string storageRoot = "";
    private long? storageBytes;
    private bool storageFailed;

    public MainForm(AppStore store, AppData data)
    {
        this.store = store;
        this.data = data;
        Ui.Setup(this, "SelriNo", new Size(1200, 800));
        MinimumSize = new Size(720, 520);
        // Saved sizes are clamped to the same floor as MinimumSize, so a stored width of 500 opens
        // at 720 and one of 5000 opens at 3840.
        Size = new Size(Math.Clamp(data.Settings.WindowWidth, 720, 3840), Math.Clamp(data.Settings.WindowHeight, 520, 2160));
        if (data.Settings.Maximized) WindowState = FormWindowState.Maximized;
        toolbar.Controls.Add(Ui.Button(AppText.T("Scan"), async (_, _) =>
        {
            // The guard ignores the click while a dialog, a command or closing is in progress.
            if (editing || commandBusy || closing) return;
            editing = true;
            try
            {
                // ScanForm gets SaveDevice for storing devices and a callback that refuses a
                // device whose card is recording and otherwise awaits that card's StopAsync.
                using var dialog = new ScanForm(data, SaveDevice, async device =>
                {
                    if (cards.TryGetValue(device.Id, out var card))
                    {
                        if (card.IsRecording) throw new InvalidOperationException(AppText.T("Stop this device before changing settings."));
                        await card.StopAsync();
                    }
                });
                dialog.ShowDialog(this);
                // SaveDevice replaces list entries with new objects, so a card whose Device is no
                // longer the same instance is handed the new one. The finally block then creates
                // cards for newly added devices and re-lays the grid.
                foreach (var device in data.Devices)
                    if (cards.TryGetValue(device.Id, out var card) && !ReferenceEquals(card.Device, device)) await card.ReplaceAsync(device);
            }
            catch (Exception ex) { Ui.ShowError(this, ex); }
            finally { editing = false; SyncCards(); ArrangeCards(); }
        }, 90));
        globalRecord = new RecordButton(true) { Width = 155, Height = 34, Margin = new Padding(4) };
        // The handler is async void, so ToggleGlobalRecordingAsync catches its own errors and
        // resets commandBusy in its finally block.
        globalRecord.Click += async (_, _) => await ToggleGlobalRecordingAsync();
        toolbar.Controls.Add(globalRecord);
        foreach (var (layout, label) in new[]
        {
            (DeviceLayout.List, AppText.T("☷ List")),
            (DeviceLayout.Grid2x2, "▦ 2×2"),
            (DeviceLayout.Grid3x2, "▦ 3×2"),
            (DeviceLayout.Grid3x3, "▦ 3×3"),
            (DeviceLayout.Grid4x3, "▦ 4×3")
        })
        {
            // Sets the layout first so Save stores it, then resets to the first page. If saving
            // throws, the old layout is put back so memory matches what is stored.
            var layoutButton = Ui.Button(label, (_, _) =>
            {
                var oldLayout = data.Settings.Layout;
                data.Settings.Layout = layout;
                try
                {
                    store.Save(data);
                    page = 0;
                    ArrangeCards();
                }
                catch (Exception ex)
                {
                    data.Settings.Layout = oldLayout;
                    Ui.ShowError(this, ex);
                }
            }, 82);
            layoutButton.AccessibleName = AppText.F($"Layout {layout}");
            layoutButton.FlatStyle = FlatStyle.Flat;
            layoutButton.FlatAppearance.BorderColor = Color.FromArgb(218, 224, 232);
            layoutButtons.Add(layout, layoutButton);
            toolbar.Controls.Add(layoutButton);
        }
        applicationSettings = Ui.Button(AppText.T("Settings"), async (_, _) => await OpenSettingsAsync(), 95);
        toolbar.Controls.Add(applicationSettings);
        // Paging only moves the counter, and ArrangeCards clamps it into the valid page range.
        previous = Ui.Button("‹", (_, _) => { page--; ArrangeCards(); }, 38);
        next = Ui.Button("›", (_, _) => { page++; ArrangeCards(); }, 38);
        var pageControls = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(8, 0, 0, 0) };
        pageControls.Controls.AddRange([previous, pageLabel, next]);
        toolbar.Controls.Add(pageControls);
        var about = Ui.Button(AppText.T("About"), (_, _) => { if (!closing) using (var dialog = new AboutForm()) dialog.ShowDialog(this); }, 90);
        about.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        about.AccessibleName = AppText.T("About SelriNo");
        about.Margin = new Padding(4, 12, 12, 4);
        languageButton = Ui.Button(AppText.T("Language"), (_, _) => languageMenu.Show(languageButton, new Point(0, languageButton.Height)), 110);
        languageButton.AccessibleName = AppText.T("Choose application language");
        foreach (var language in AppText.Languages)
        {
            // Tag holds the language code, which ChangeLanguage compares to move the check mark.
            var item = new ToolStripMenuItem(language.Name) { Tag = language.Code, Checked = language.Code == AppText.LanguageCode };
            item.Click += (_, _) => ChangeLanguage(language.Code);
            languageMenu.Items.Add(item);
        }
        var rightActions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Anchor = AnchorStyles.Top | AnchorStyles.Right, Margin = new Padding(4, 8, 8, 0) };
        about.Margin = new Padding(4);
        rightActions.Controls.AddRange([languageButton, about]);
        menuBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        menuBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        menuBar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        toolbar.Dock = DockStyle.Fill;
        menuBar.Controls.Add(toolbar, 0, 0);
        menuBar.Controls.Add(rightActions, 1, 0);
        // Reserves the right-hand column's width plus its margin, so the wrapping toolbar never
        // runs under the Language and About buttons.
        rightActions.SizeChanged += (_, _) => ConstrainToolbar(rightActions.Width + rightActions.Margin.Horizontal);
        content.Padding = new Padding(6);
        content.Controls.Add(grid);
        statusBar.Items.AddRange([summary, storageStatus]);
        // WinForms docks controls in reverse z-order. Bringing content to the front makes it
        // docked last, so it fills the space left between menuBar and statusBar.
        Controls.Add(content);
        Controls.Add(statusBar);
        Controls.Add(menuBar);
        content.BringToFront();
        statusBar.Font = Font;
        // Summary and storage refresh every second, and RefreshStorageAsync throttles itself. Card
        // ticks are skipped during edits or commands. Each tick has its own catch, so one failing
        // card only sets operationStatus and no exception escapes this async void handler.
        timer.Tick += async (_, _) =>
        {
            if (closing) return;
            RefreshSummary();
            _ = RefreshStorageAsync();
            if (editing || commandBusy) return;
            await Task.WhenAll(cards.Values.Select(async card =>
            {
                try { await card.TickAsync(); }
                catch (Exception ex) { operationStatus = Ui.Error(ex); }
            }));
        };
        // Cards are built once the handle exists, and the timer starts only then.
        Shown += (_, _) => { SyncCards(); ArrangeCards(); timer.Start(); _ = RefreshStorageAsync(); };
        FormClosing += OnClosing;
    }
    /// <summary>
    /// Rejects a change while the device's card is busy or recording, and rejects a duplicate when
    /// another Id matches the same discovered identity. It then adds or replaces by Id and saves.
    /// On failure it undoes the list change and rethrows so the calling dialog shows the error.
    /// </summary>
    private void SaveDevice(SavedDevice device)
    {
        if (cards.TryGetValue(device.Id, out var card) && (card.IsBusy || card.IsRecording))
            throw new InvalidOperationException(AppText.T("Stop this device before changing settings."));
        var discovered = new DiscoveredDevice(device.Uuid, device.ServiceUrl, device.IpAddress, device.Name, device.Model);
        if (data.Devices.Any(d => d.Id != device.Id && d.Matches(discovered))) throw new ArgumentException(AppText.T("This ONVIF device is already saved."));
        var index = data.Devices.FindIndex(d => d.Id == device.Id);
        var previous = index < 0 ? null : data.Devices[index];
        if (index < 0) data.Devices.Add(device); else data.Devices[index] = device;
        try { store.Save(data); }
        catch
        {
            if (previous is null)
                data.Devices.Remove(device);
            else
                data.Devices[index] = previous;
            throw;
        }
    }
    /// <summary>
    /// ConstrainToolbar tolerates a missing menuBar and toolbar. When the right column is absent,
    /// about 245 pixels at 96 DPI is reserved, which is 368 at 144 DPI because 367.5 rounds to
    /// even.
    /// </summary>
    protected override void OnClientSizeChanged(EventArgs e)
    {
        ConstrainToolbar(menuBar?.Controls.Count > 1
            ? menuBar.Controls[1].Width + menuBar.Controls[1].Margin.Horizontal
            : (int)Math.Round(245 * Ui.Dpi / 96d));
        base.OnClientSizeChanged(e);
    }
    private void ConstrainToolbar(int reserved)
    {
        // Math.Max keeps the width at least 1 when the window is narrower than the reserved part.
        // A height of 0 leaves the height unlimited.
        if (toolbar is not null) toolbar.MaximumSize = new Size(Math.Max(1, ClientSize.Width - reserved), 0);
    }
    /// <summary>
    /// The setting is saved before any text changes. If the save fails, the code is restored and
    /// the UI stays in the old language. The previous code is passed to Localize and to each card's
    /// RefreshLanguage.
    /// </summary>
    private void ChangeLanguage(string code)
    {
        if (closing || code == AppText.LanguageCode) return;
        var previous = data.Settings.LanguageCode;
        var oldCode = AppText.LanguageCode;
        try
        {
            data.Settings.LanguageCode = code;
            try { store.Save(data); }
            catch { data.Settings.LanguageCode = previous; throw; }
            AppText.SetLanguage(code);
            Ui.Localize(this, oldCode);
            foreach (ToolStripMenuItem item in languageMenu.Items) item.Checked = (string?)item.Tag == code;
            operationStatus = "";
            ArrangeCards();
            foreach (var card in cards.Values) card.RefreshLanguage(oldCode);
            RefreshSummary();
        }
        catch (Exception ex) { Ui.ShowError(this, ex); }
    }
    /// <summary>
    /// Only adds cards for devices that have none, and never removes any; removal happens in
    /// RemoveDeviceAsync. The event handlers capture this card, so they act on whatever Device it
    /// holds at the time.
    /// </summary>
    private void SyncCards()
    {
        foreach (var device in data.Devices)
        {
            if (cards.ContainsKey(device.Id)) continue;
            var card = new DeviceCard(device, vlc, () => data.Settings, SaveStreamState);
            card.SettingsRequested += async (_, _) => await EditDeviceAsync(card);
            card.DeleteRequested += async (_, _) =>
            {
                if (commandBusy || editing || closing) return;
                // The task is stored before it is awaited, so a close that starts mid-removal can
                // wait for it.
                deviceRemoval = RemoveDeviceAsync(card);
                await deviceRemoval;
            };
            card.GalleryRequested += (_, _) =>
            {
                try { using var gallery = new GalleryForm(card.Device, data.Settings.VideoFolder); gallery.ShowDialog(this); }
                catch (Exception ex) { Ui.ShowError(this, ex); }
            };
            cards[device.Id] = card;
        }
    }
    /// <summary>
    /// Passed to each card as its stream-state callback. It flips StreamEnabled, saves, and on
    /// failure restores the flag and rethrows.
    /// </summary>
    private void SaveStreamState(SavedDevice savedDevice, bool enabled)
    {
        var previous = savedDevice.StreamEnabled;
        savedDevice.StreamEnabled = enabled;
        try { store.Save(data); }
        catch { savedDevice.StreamEnabled = previous; throw; }
    }
    /// <summary>
    /// Order matters here: the card is stopped, the device is removed from the list and saved, and
    /// only after a successful save is the card dropped from the dictionary and grid and disposed.
    /// A failed save reinserts the device at its old index, so the list order is kept.
    /// </summary>
    private async Task RemoveDeviceAsync(DeviceCard card)
    {
        if (commandBusy || editing || closing || !cards.ContainsKey(card.Device.Id)) return;
        commandBusy = true;
        menuBar.Enabled = content.Enabled = false;
        operationStatus = AppText.F($"Removing {card.Device.Name}…");
        RefreshSummary();
        try
        {
            await card.StopAsync();
            var index = data.Devices.FindIndex(device => device.Id == card.Device.Id);
            if (index < 0) throw new InvalidOperationException(AppText.T("The device is no longer in the saved list."));
            var removed = data.Devices[index];
            data.Devices.RemoveAt(index);
            try { store.Save(data); }
            catch { data.Devices.Insert(index, removed); throw; }
            cards.Remove(removed.Id);
            grid.Controls.Remove(card);
            card.Dispose();
            operationStatus = AppText.F($"Removed {removed.Name}. Recorded videos were kept.");
            ArrangeCards();
        }
        catch (Exception ex)
        {
            operationStatus = AppText.T("Device removal could not be completed.");
            Ui.ShowError(this, ex);
        }
        finally
        {
            commandBusy = false;
            // While closing, the controls stay disabled so nothing can start during shutdown.
            if (!closing) menuBar.Enabled = content.Enabled = true;
            RefreshSummary();
        }
    }
    /// <summary>
    /// The card is stopped before its settings dialog opens. Because SaveDevice stores a new
    /// object, the saved device is looked up again by Id, and Single throws if it is not there
    /// exactly once.
    /// </summary>
    private async Task EditDeviceAsync(DeviceCard card)
    {
        if (card.IsBusy || commandBusy || closing) return;
        editing = true;
        try
        {
            await card.StopAsync();
            using var dialog = new DeviceSettingsForm(card.Device, SaveDevice);
            dialog.ShowDialog(this);
            if (dialog.WasSaved) await card.ReplaceAsync(data.Devices.Single(d => d.Id == card.Device.Id));
        }
        catch (Exception ex) { Ui.ShowError(this, ex); }
        finally { editing = false; }
    }
    private void ArrangeCards()
    {
        foreach (var (layout, button) in layoutButtons)
        {
            bool selected = data.Settings.Layout == layout;
            button.BackColor = selected ? Color.FromArgb(225, 237, 255) : Color.White;
            button.ForeColor = selected ? Color.FromArgb(24, 83, 165) : Color.FromArgb(55, 65, 81);
            button.FlatAppearance.BorderColor = selected ? Color.FromArgb(70, 125, 210) : Color.FromArgb(218, 224, 232);
            button.AccessibleDescription = selected ? AppText.T("Selected layout") : AppText.T("Switch video layout");
        }
        grid.SuspendLayout();
        try
        {
            // Only Label children, the empty-list message, are disposed. Cards are merely
            // detached, because the cards dictionary owns them.
            var oldMessages = grid.Controls.OfType<Label>().ToArray();
            grid.Controls.Clear();
            foreach (var oldMessage in oldMessages) oldMessage.Dispose();
            grid.ColumnStyles.Clear();
            grid.RowStyles.Clear();
            var layout = data.Settings.Layout;
            // Grid layouts have a fixed size per page. List uses one column with a row per card,
            // at least one, so every card shows on a single page.
            var (columns, rows) = layout switch
            {
                DeviceLayout.Grid2x2 => (2, 2),
                DeviceLayout.Grid3x2 => (3, 2),
                DeviceLayout.Grid3x3 => (3, 3),
                DeviceLayout.Grid4x3 => (4, 3),
                _ => (1, Math.Max(1, cards.Count))
            };
            bool list = layout == DeviceLayout.List;
            float scale = Ui.Dpi / 96f;
            int listHeight = (int)Math.Round(310 * scale);
            int capacity = list ? Math.Max(1, cards.Count) : columns * rows;
            // This is ceiling division: 7 cards on Grid2x2 give capacity 4 and (7+3)/4 = 2 pages.
            // Page 2 then shows cards 5 to 7 at cells (0,0), (1,0) and (0,1).
            int pages = Math.Max(1, (cards.Count + capacity - 1) / capacity);
            page = Math.Clamp(page, 0, pages - 1);
            grid.ColumnCount = columns;
            grid.RowCount = rows;
            // DPI-scaled minimum that makes content scroll: Grid3x2 at 96 DPI needs 900×540. List
            // sets no minimum height and instead gets a scroll height of rows × listHeight.
            var listMinimum = new Size((int)Math.Round(columns * 300 * scale), list ? 0 : (int)Math.Round(rows * 270 * scale));
            grid.MinimumSize = listMinimum;
            content.AutoScrollMinSize = new Size(listMinimum.Width, list ? rows * listHeight : listMinimum.Height);
            grid.Dock = list ? DockStyle.Top : DockStyle.Fill;
            // At 144 DPI each list row is round(310 × 1.5) = 465 pixels, so three cards make a
            // grid 1395 pixels tall.
            if (list) grid.Height = Math.Max(listHeight, rows * listHeight);
            for (int column = 0; column < columns; column++)
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            for (int row = 0; row < rows; row++)
                grid.RowStyles.Add(new RowStyle(list ? SizeType.Absolute : SizeType.Percent, list ? listHeight : 100f / rows));
            var visible = cards.Values.Skip(page * capacity).Take(capacity).ToArray();
            for (int i = 0; i < visible.Length; i++)
            {
                visible[i].Dock = DockStyle.Fill;
                grid.Controls.Add(visible[i], i % columns, i / columns);
            }
            // With no cards, one label spans every cell so it stays centred in any layout.
            if (cards.Count == 0)
            {
                var empty = new Label
                {
                    Text = AppText.T("Add your first camera\n\nClick Scan to discover ONVIF devices on your home network."),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Fill,
                    ForeColor = Color.DimGray
                };
                grid.Controls.Add(empty, 0, 0);
                grid.SetColumnSpan(empty, columns);
                grid.SetRowSpan(empty, rows);
            }
            pageLabel.Text = $"{page + 1} / {pages}";
            previous.Enabled = page > 0;
            next.Enabled = page + 1 < pages;
        }
        finally { grid.ResumeLayout(); }
        RefreshSummary();
    }
    private void RefreshSummary()
    {
        int recording = cards.Values.Count(c => c.IsRecording);
        globalRecord.Recording = recording > 0;
        // Wide enough for the longer of the two labels plus 50 scaled pixels, and never under 155
        // scaled pixels.
        globalRecord.Width = Math.Max(
            (int)Math.Round(155 * Ui.Dpi / 96d),
            Math.Max(TextRenderer.MeasureText(AppText.T("Record All"), globalRecord.Font).Width,
                     TextRenderer.MeasureText(AppText.T("Stop All"), globalRecord.Font).Width)
                + (int)Math.Round(50 * Ui.Dpi / 96d));
        globalRecord.Enabled = !commandBusy && !editing && !closing;
        // Disabled under the same conditions that make OpenSettingsAsync return early.
        applicationSettings.Enabled = !commandBusy && !editing && recording == 0 && !cards.Values.Any(c => c.IsBusy);
        summary.Text = AppText.F($"{cards.Count} device(s) • {cards.Values.Count(c => c.IsAvailable)} live • {recording} recording")
            + (operationStatus.Length > 0 ? " • " + operationStatus : "");
        summary.ToolTipText = summary.Text;
        // Bytes are shown in decimal gigabytes, so 2,500,000,000 bytes with a 50 GB limit reads
        // "Videos: 2.5 / 50 GB".
        storageStatus.Text = storageFailed ? AppText.T("Videos: unavailable")
            : storageBytes is null ? AppText.T("Videos: checking…")
            : AppText.F($"Videos: {storageBytes.Value / 1_000_000_000m:0.0} / {data.Settings.MaximumStorageGb:0.#} GB");
        // Turns red once usage is above the configured maximum.
        storageStatus.ForeColor = storageBytes is not null && storageBytes.Value / 1_000_000_000m > data.Settings.MaximumStorageGb
            ? Color.Firebrick : Color.FromArgb(80, 91, 108);
        storageStatus.ToolTipText = AppText.F($"{data.Settings.VideoFolder}\nVideo file sizes, including active clips. Refreshed every minute.");
    }
    /// <summary>
    /// Only one scan runs at a time, guarded by storageBusy, and scans are throttled by
    /// nextStorageRefresh. A result is dropped if the form is closing or disposed, or if the video
    /// folder changed during the scan. Cancellation keeps the previous figures, and any other
    /// failure marks storage unavailable.
    /// </summary>
    private async Task RefreshStorageAsync()
    {
        if (closing || storageBusy || DateTimeOffset.UtcNow < nextStorageRefresh) return;
        storageBusy = true;
        var root = data.Settings.VideoFolder;
        try
        {
            var bytes = await VideoStorageManager.GetUsageAsync(root, storageLifetime.Token);
            if (closing || IsDisposed || root != data.Settings.VideoFolder) return;
            storageRoot = root;
            storageBytes = bytes;
            storageFailed = false;
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (closing || IsDisposed || root != data.Settings.VideoFolder) return;
            storageRoot = root;
            storageBytes = null;
            storageFailed = true;
        }
        finally
        {
            storageBusy = false;
            // If the folder changed during the scan, the next tick scans the new folder at once
            // rather than a minute later.
            nextStorageRefresh = root == data.Settings.VideoFolder
                ? DateTimeOffset.UtcNow.AddMinutes(1)
                : DateTimeOffset.MinValue;
            if (!closing && !IsDisposed) RefreshSummary();
        }
    }
    /// <summary>
    /// If any card is recording, the command stops every recording card; otherwise it starts every
    /// available card. Failures are collected per card, so with 3 targets and one error the status
    /// reads "Started 2/3; 1 failed."
    /// </summary>
    private async Task ToggleGlobalRecordingAsync()
    {
        if (commandBusy || editing) return;
        commandBusy = true;
        RefreshSummary();
        try
        {
            bool stop = cards.Values.Any(c => c.IsRecording);
            var targets = cards.Values.Where(c => stop ? c.IsRecording : c.IsAvailable).ToArray();
            var results = await Task.WhenAll(targets.Select(async card =>
            {
                try
                {
                    if (stop) await card.StopRecordingAsync(); else await card.StartRecordingAsync();
                    return (string?)null;
                }
                catch (Exception ex) { return card.Device.Name + ": " + Ui.Error(ex); }
            }));
            // The null entries are filtered out just before, so the null-forgiving operator is
            // sound here.
            string[] failures = results.Where(result => result is not null).ToArray()!;
            int succeeded = results.Length - failures.Length;
            operationStatus = targets.Length == 0 ? AppText.T("No available devices to record.")
                : AppText.F($"{(stop ? AppText.T("Stopped") : AppText.T("Started"))} {succeeded}/{targets.Length}; {results.Length - succeeded} failed.");
            if (failures.Length > 0)
                MessageBox.Show(this, string.Join("\n\n", failures), AppText.T("Recording status"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { commandBusy = false; RefreshSummary(); }
    }
    /// <summary>
    /// Refuses while any card is busy or recording, so settings never change under an active
    /// stream.
    /// </summary>
    private async Task OpenSettingsAsync()
    {
        if (commandBusy || cards.Values.Any(c => c.IsBusy || c.IsRecording)) return;
        editing = true;
        try
        {
            using var dialog = new SettingsForm(data.Settings);
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result is null) return;
            var old = data.Settings;
            data.Settings = dialog.Result;
            try { store.Save(data); }
            catch { data.Settings = old; throw; }
            // Figures for a different folder are cleared and the throttle is reset, so the next
            // tick rescans.
            if (storageRoot != data.Settings.VideoFolder)
            {
                storageBytes = null;
                storageFailed = false;
                nextStorageRefresh = DateTimeOffset.MinValue;
            }
            // Only a retry-interval change triggers the per-card refresh.
            if (old.ConnectionRetrySeconds != data.Settings.ConnectionRetrySeconds)
                foreach (var card in cards.Values) card.RefreshRetryInterval();
            // Only ONVIF cards are rebuilt, since only they use the resolution setting here.
            // ReplaceAsync with the same device restarts the stream.
            if (old.Resolution != data.Settings.Resolution)
                await Task.WhenAll(cards.Values.Where(card => card.Device.ConnectionMode == CameraConnectionMode.Onvif)
                    .Select(card => card.ReplaceAsync(card.Device)));
        }
        catch (Exception ex) { Ui.ShowError(this, ex); }
        finally { editing = false; RefreshSummary(); }
    }
    /// <summary>
    /// The first call cancels the close and starts an asynchronous shutdown. It waits for any
    /// pending removal and for every card's ShutdownAsync, then saves the window bounds.
    /// RestoreBounds is used when the window is maximized or minimized, and Maximized is left as it
    /// was if the window is minimized. The finally block sets mayClose and calls Close again, so
    /// the form closes even when shutdown or saving fails.
    /// </summary>
    private async void OnClosing(object? sender, FormClosingEventArgs e)
    {
        if (mayClose) return;
        e.Cancel = true;
        if (closing) return;
        closing = true;
        timer.Stop();
        storageLifetime.Cancel();
        menuBar.Enabled = false;
        content.Enabled = false;
        summary.Text = AppText.T("Finalizing recordings and closing camera connections…");
        try
        {
            if (deviceRemoval is not null) await deviceRemoval;
            await Task.WhenAll(cards.Values.Select(card => card.ShutdownAsync()));
            var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            data.Settings.WindowWidth = bounds.Width;
            data.Settings.WindowHeight = bounds.Height;
            if (WindowState != FormWindowState.Minimized) data.Settings.Maximized = WindowState == FormWindowState.Maximized;
            store.Save(data);
        }
        catch (Exception ex) { Ui.ShowError(this, ex); }
        finally { mayClose = true; Close(); }
    }

    /// <summary>
    /// Sets a 282×253 client size, the icon from the form's resource file, and the form name.
    /// </summary>
    private void InitializeComponent()
    {
        var resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
        SuspendLayout();
        ClientSize = new Size(282, 253);
        Icon = (Icon)resources.GetObject("$this.Icon")!;
        Name = "MainForm";
        ResumeLayout(false);
    }

    /// <summary>
    /// resourcesDisposed makes a repeated call do nothing here. The token is cancelled before it is
    /// disposed, and the cards are disposed before the LibVLC instance they were created with.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !resourcesDisposed)
        {
            resourcesDisposed = true;
            storageLifetime.Cancel();
            storageLifetime.Dispose();
            languageMenu.Dispose();
            timer.Dispose();
            foreach (var card in cards.Values) card.Dispose();
            vlc.Dispose();
        }
        base.Dispose(disposing);
    }
}
