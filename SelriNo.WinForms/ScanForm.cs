/*
 * Runs an ONVIF discovery scan, lists each found device, and marks it New, Exist or Address
 * changed by comparing it with the saved devices in the shared AppData. Results arrive one by one
 * through a Progress callback, and a generation counter drops updates from a scan that was
 * replaced or whose form has closed. A new device, or a saved one whose address changed, opens in
 * a modal DeviceSettingsForm that receives the save callback. For a moved device, prepareExisting
 * is awaited on the old saved record first, and the dialog then gets a copy carrying the
 * discovered address.
 */
using SelriNo.Core;
using SelriNo.Infrastructure;

namespace SelriNo.WinForms;

internal sealed class ScanForm : Form
{
    private readonly AppData data;
    private readonly Action<SavedDevice> save;
    private readonly Func<SavedDevice, Task> prepareExisting;
    /// <summary>
    /// Set while an open is in progress so that a second activation, for example a double-click and
    /// the button together, cannot start another while prepareExisting is awaited.
    /// </summary>
    private bool openingDevice;
    private readonly ListView list = new()
    { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly Label status = new()
    { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(8) };
    private readonly Button rescan;
    /// <summary>
    /// Token source of the running scan, or null when no scan runs; the Cancel scan button and
    /// closing the form cancel through it.
    /// </summary>
    private CancellationTokenSource? scan;
    /// <summary>
    /// Raised by each scan start and by closing; a scan captures its value and only touches the
    /// list, status or Rescan button while the value still matches.
    /// </summary>
    private int generation;

    public ScanForm(AppData data, Action<SavedDevice> save, Func<SavedDevice, Task> prepareExisting)
    {
        this.data = data;
        this.save = save;
        this.prepareExisting = prepareExisting;
        Ui.Setup(this, AppText.T("Scan ONVIF Devices"), new Size(800, 480));
        list.Columns.Add(AppText.T("Device name"), 245);
        list.Columns.Add(AppText.T("IP address"), 150);
        list.Columns.Add(AppText.T("Model"), 200);
        list.Columns.Add(AppText.T("Status"), 170);
        // Activating a row (double-click or Enter) behaves like the Open selected button.
        list.ItemActivate += async (_, _) => await OpenSelectedAsync();
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48 };
        rescan = Ui.Button(AppText.T("Rescan"), async (_, _) => await ScanAsync());
        bottom.Controls.Add(rescan);
        bottom.Controls.Add(Ui.Button(AppText.T("Cancel scan"), (_, _) => scan?.Cancel()));
        bottom.Controls.Add(Ui.Button(AppText.T("Open selected"), async (_, _) => await OpenSelectedAsync()));
        // Opens the settings dialog for a fresh device with a default name and service URL,
        // without discovery.
        bottom.Controls.Add(Ui.Button(AppText.T("Add by address"), (_, _) => OpenDevice(new SavedDevice
        {
            Name = AppText.T("ONVIF camera"),
            ServiceUrl = "http://192.168.1.100/onvif/device_service"
        }), 135));
        Controls.Add(list);
        Controls.Add(status);
        Controls.Add(bottom);
        // The first scan starts automatically once the form is shown.
        Shown += async (_, _) => await ScanAsync();
        // Raising generation before cancelling makes the cancelled scan's catch and finally skip
        // their UI updates.
        FormClosing += (_, _) => { generation++; scan?.Cancel(); };
    }

    private async Task ScanAsync()
    {
        // Cancels any earlier scan; that scan's finally then sees scan is no longer its source and
        // leaves the new one alone.
        scan?.Cancel();
        var current = new CancellationTokenSource();
        try
        {
            scan = current;
            var version = ++generation;
            list.Items.Clear();
            rescan.Enabled = false;
            status.Text = AppText.T("Scanning local IPv4 networks…");
            // Progress created here posts its callback to the UI thread, so the list can be
            // changed directly.
            var progress = new Progress<DiscoveredDevice>(device =>
            {
                if (IsDisposed || version != generation) return;
                var item = new ListViewItem([device.Name, device.IpAddress, device.Model, AppText.T("New")]) { Tag = device };
                list.Items.Add(item);
                // Status is recomputed for every row on each arrival, so earlier rows stay correct
                // as the list grows.
                RefreshExisting();
            });
            try
            {
                var found = await new DiscoveryService().ScanAsync(progress, current.Token);
                if (!IsDisposed && version == generation) status.Text = found.Count == 0
                    ? AppText.T("No devices found. Check ONVIF is enabled, the PC is on the same LAN, and private-network firewall access is allowed.")
                    : AppText.F(
                        $"Found {found.Count} device(s). Select a new device or one with a changed address to configure it.");
            }
            catch (Exception ex)
            {
                // After cancellation any exception reports "Scan cancelled."; other failures are
                // mapped to a user message by Ui.Error.
                if (!IsDisposed && version == generation)
                    status.Text = current.IsCancellationRequested ? AppText.T("Scan cancelled.") : Ui.Error(ex);
            }
            finally
            {
                if (!IsDisposed && version == generation) rescan.Enabled = true;
                // Clears the field only if a newer scan has not already replaced it.
                if (scan == current) scan = null;
            }
        }
        finally { current.Dispose(); }
    }

    /// <summary>
    /// Sets column 3 and the row colour: Address changed in blue, Exist in gray, New in black.
    /// </summary>
    private void RefreshExisting()
    {
        foreach (ListViewItem item in list.Items)
        {
            var discovered = (DiscoveredDevice)item.Tag!;
            var existing = FindExisting(discovered);
            var changed = existing is not null && AddressChanged(existing, discovered);
            item.SubItems[3].Text = changed ? AppText.T("Address changed")
                : existing is not null ? AppText.T("Exist") : AppText.T("New");
            item.ForeColor = changed ? Color.FromArgb(24, 83, 165)
                : existing is not null ? Color.Gray : Color.Black;
        }
    }

    /// <summary>
    /// A saved device with a non-blank UUID equal to the discovered one (ignoring case) wins; only
    /// if none matches does it fall back to SavedDevice.Matches.
    /// </summary>
    private SavedDevice? FindExisting(DiscoveredDevice discovered) =>
        data.Devices.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.Uuid) &&
                                         d.Uuid.Equals(discovered.Uuid, StringComparison.OrdinalIgnoreCase)) ??
        data.Devices.FirstOrDefault(d => d.Matches(discovered));

    /// <summary>
    /// True when the normalized service URLs differ or the IP strings differ, both compared
    /// ignoring case.
    /// </summary>
    private static bool AddressChanged(SavedDevice saved, DiscoveredDevice discovered)
    {
        return !string.Equals(DeviceIdentity.NormalizeUrl(saved.ServiceUrl), DeviceIdentity.NormalizeUrl(discovered.ServiceUrl),
                   StringComparison.OrdinalIgnoreCase) ||
               !string.Equals(saved.IpAddress, discovered.IpAddress, StringComparison.OrdinalIgnoreCase);
    }

    private async Task OpenSelectedAsync()
    {
        // Ignores the request while another open is pending or unless exactly one row is selected.
        if (openingDevice || list.SelectedItems.Count != 1) return;
        var discovered = (DiscoveredDevice)list.SelectedItems[0].Tag!;
        var existing = FindExisting(discovered);
        // A saved device at the same address has nothing to configure, so the request is dropped
        // silently.
        if (existing is not null && !AddressChanged(existing, discovered)) return;
        openingDevice = true;
        try
        {
            if (existing is null)
            {
                OpenDevice(new SavedDevice
                {
                    Uuid = discovered.Uuid,
                    Name = discovered.Name,
                    IpAddress = discovered.IpAddress,
                    Model = discovered.Model,
                    ServiceUrl = discovered.ServiceUrl
                });
                // Returning still runs the finally, which clears openingDevice.
                return;
            }

            // The updated copy is built from the old record before prepareExisting runs on that
            // old record.
            var updated = WithDiscoveredAddress(existing, discovered);
            await prepareExisting(existing);
            // The dialog opens only if the form was not closed during the await.
            if (!IsDisposed && !Disposing) OpenDevice(updated);
        }
        catch (Exception ex)
        {
            if (!IsDisposed && !Disposing) Ui.ShowError(this, ex);
        }
        finally
        {
            openingDevice = false;
        }
    }

    private static SavedDevice WithDiscoveredAddress(SavedDevice saved, DiscoveredDevice discovered)
    {
        var directStreamUrl = saved.DirectStreamUrl;
        if (Uri.TryCreate(directStreamUrl, UriKind.Absolute, out var oldStream) &&
            Uri.TryCreate(saved.ServiceUrl, UriKind.Absolute, out var oldService) &&
            Uri.TryCreate(discovered.ServiceUrl, UriKind.Absolute, out var newService) &&
            (oldStream.Host.Equals(oldService.Host, StringComparison.OrdinalIgnoreCase) ||
             oldStream.Host.Equals(saved.IpAddress, StringComparison.OrdinalIgnoreCase)))
        {
            directStreamUrl = new UriBuilder(oldStream) { Host = newService.Host }.Uri.AbsoluteUri;
        }

        return new SavedDevice
        {
            Id = saved.Id,
            Uuid = string.IsNullOrWhiteSpace(saved.Uuid) ? discovered.Uuid : saved.Uuid,
            Name = saved.Name,
            Model = saved.Model,
            IpAddress = discovered.IpAddress,
            ServiceUrl = discovered.ServiceUrl,
            Username = saved.Username,
            ProtectedPassword = saved.ProtectedPassword,
            ProfileToken = saved.ProfileToken,
            ConnectionMode = saved.ConnectionMode,
            DirectStreamUrl = directStreamUrl,
            DirectStreamWidth = saved.DirectStreamWidth,
            DirectStreamHeight = saved.DirectStreamHeight,
            StreamEnabled = saved.StreamEnabled
        };
    }

    private void OpenDevice(SavedDevice device)
    {
        // Modal; after it closes, the statuses are recomputed because the save callback may have
        // changed the saved devices.
        using var dialog = new DeviceSettingsForm(device, save);
        dialog.ShowDialog(this);
        RefreshExisting();
    }
}
