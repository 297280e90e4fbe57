/*
 * Lists the finished .mp4 recordings in one device's folder, with a detail view, a large-icon
 * view, a drop-down calendar date filter, playback, and single or bulk deletion. RefreshFiles
 * rebuilds the list and image list from disk; in icon view LoadThumbnailsAsync then fills
 * thumbnails item by item. Each load run owns the CancellationTokenSource in thumbnailWork, which
 * RefreshFiles cancels and clears, so a superseded run discards its results. The deleting flag
 * blocks refreshes, the context menu and further deletes while files are removed. Paths are
 * checked to sit directly in the device folder and not be reparse points before playing or
 * deleting.
 */
using System.IO;
using SelriNo.Core;
using SelriNo.Infrastructure;

namespace SelriNo.WinForms;

internal sealed class GalleryForm : Form
{
    private readonly string folder;
    private readonly ListView files = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(6) };
    private readonly ImageList thumbnails = new() { ImageSize = new(160, 90), ColorDepth = ColorDepth.Depth32Bit };
    /// <summary>
    /// Bitmaps the form owns, kept beside the image list so they can be disposed; after every
    /// refresh the first entry is the placeholder at image index 0.
    /// </summary>
    private readonly List<Bitmap> thumbnailImages = [];
    private readonly Button detailedList;
    private readonly Button iconView;
    private readonly FlowLayoutPanel toolbar = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4), WrapContents = true };
    private readonly Label selectedDate = new() { AutoSize = true, Padding = new Padding(6, 12, 12, 0) };
    private readonly ToolTip tooltips = new();
    private readonly ToolStripDropDown calendarPopup = new();
    private readonly ContextMenuStrip fileMenu = new();
    /// <summary>
    /// Null means all dates; otherwise files whose local creation date equals this day are shown.
    /// </summary>
    private DateTime? filterDate;
    private bool deleting;
    /// <summary>
    /// The most recently started load, awaited by deletion so files are not removed while
    /// thumbnails are being read from them.
    /// </summary>
    private Task thumbnailTask = Task.CompletedTask;
    /// <summary>
    /// Non-null only while a load runs; a loader compares it with its own source to learn whether
    /// it is still current.
    /// </summary>
    private CancellationTokenSource? thumbnailWork;
    /// <summary>
    /// Set only after a pass with no errors, so returning to icon view retries failed thumbnails.
    /// </summary>
    private bool thumbnailsLoaded;
    private bool resourcesDisposed;

    public GalleryForm(SavedDevice device, string root)
    {
        folder = AppStore.DeviceFolder(root, device.Id);
        Ui.Setup(this, AppText.F($"Video Gallery — {device.Name}"), new(850, 480));
        files.Columns.Add(AppText.T("Video"), 430);
        files.Columns.Add(AppText.T("Recorded"), 200);
        files.Columns.Add(AppText.T("Size"), 120);
        files.ItemActivate += (_, _) => Play();
        files.LargeImageList = thumbnails;
        files.ShowItemToolTips = true;
        detailedList = IconButton("Detailed List", "\uE8FD", (_, _) => SetView(View.Details));
        iconView = IconButton("Icon View", "\uE80A", (_, _) => SetView(View.LargeIcon));
        // The action is empty here because the click handler needs the calendar and is attached
        // below.
        var dateButton = IconButton("Filter by date", "\uE787", (_, _) => { });
        var calendar = new MonthCalendar { MaxSelectionCount = 1 };
        calendarPopup.Items.Add(new ToolStripControlHost(calendar) { Margin = Padding.Empty, Padding = Padding.Empty });
        // Picking a day filters to that day's midnight, closes the popup and reloads the list.
        calendar.DateSelected += (_, args) =>
        {
            filterDate = args.Start.Date;
            calendarPopup.Close();
            RefreshFiles();
        };
        dateButton.Click += (_, _) =>
        {
            // The calendar opens on the current filter, or today, in a popup just below the
            // button.
            calendar.SetDate(filterDate ?? DateTime.Today);
            calendarPopup.Show(dateButton, new(0, dateButton.Height));
        };
        var deleteAll = IconButton("Delete all filtered videos", "\uE74D", async (_, _) => await DeleteFilteredAsync());
        deleteAll.ForeColor = Color.Firebrick;
        toolbar.Controls.AddRange(
        [
            IconButton("Refresh", "\uE72C", (_, _) => RefreshFiles()), detailedList, iconView, dateButton, selectedDate,
            IconButton("All Dates", "", (_, _) => { filterDate = null; RefreshFiles(); }, true), deleteAll
        ]);
        // A right click selects the item under the pointer, or clears the selection on empty
        // space, so the context menu acts on what was clicked.
        files.MouseDown += (_, args) =>
        {
            if (args.Button != MouseButtons.Right)
            {
                return;
            }
            var hit = files.GetItemAt(args.X, args.Y);
            files.SelectedItems.Clear();
            if (hit != null)
            {
                hit.Selected = true;
                hit.Focused = true;
            }
        };
        fileMenu.Items.Add(AppText.T("Delete"), null, async (_, _) =>
        {
            if (files.SelectedItems.Count == 1)
            {
                await DeleteFilesAsync([(string)files.SelectedItems[0].Tag]);
            }
        });
        // The menu stays closed while deleting or unless exactly one item is selected.
        fileMenu.Opening += (_, args) => args.Cancel = deleting || files.SelectedItems.Count != 1;
        files.ContextMenuStrip = fileMenu;
        Controls.Add(files);
        Controls.Add(status);
        Controls.Add(toolbar);
        SetView(View.Details);
        // The first listing waits until the form is shown.
        Shown += (_, _) => RefreshFiles();
    }

    private Button IconButton(string label, string glyph, EventHandler action, bool allDates = false)
    {
        var button = new DeviceIconButton
        {
            Glyph = glyph,
            ShowAllDatesIcon = allDates,
            Width = 44,
            Height = 40,
            Margin = new Padding(3),
            AccessibleName = AppText.T(label),
            AccessibleDescription = AppText.T(label),
            BackColor = Color.White
        };
        tooltips.SetToolTip(button, AppText.T(label));
        button.Click += action;
        return button;
    }

    private void SetView(View view)
    {
        files.View = view;
        foreach (var button in new[] { detailedList, iconView })
        {
            button.FlatStyle = FlatStyle.Flat;
            // The Details button is highlighted when the view is Details and the icon button
            // otherwise, e.g. LargeIcon gives detailedList true == false, so white, and iconView
            // false == false, so highlighted.
            button.BackColor = ReferenceEquals(button, detailedList) == (view == View.Details)
                ? Color.FromArgb(220, 235, 250) : Color.White;
        }
        // Switching to icon view starts loading only when thumbnails are missing and no run is
        // active.
        if (view == View.LargeIcon && !thumbnailsLoaded && thumbnailWork is null)
        {
            thumbnailTask = LoadThumbnailsAsync();
        }
    }

    private void RefreshFiles()
    {
        // DeleteFilesAsync clears deleting before its own refresh, so this guard only blocks
        // refreshes from elsewhere during deletion.
        if (deleting || resourcesDisposed)
        {
            return;
        }
        selectedDate.Text = filterDate?.ToString("d") ?? AppText.T("All Dates");
        // Clearing thumbnailWork makes a running loader see it is stale and drop its image.
        thumbnailWork?.Cancel();
        thumbnailWork = null;
        thumbnailsLoaded = false;
        files.Items.Clear();
        thumbnails.Images.Clear();
        foreach (var image in thumbnailImages)
        {
            image.Dispose();
        }
        thumbnailImages.Clear();
        // A fresh placeholder takes index 0, which every new item uses until its thumbnail
        // arrives.
        var placeholder = CreatePlaceholder();
        thumbnailImages.Add(placeholder);
        thumbnails.Images.Add(placeholder);
        try
        {
            if (!Directory.Exists(folder))
            {
                status.Text = AppText.T("No recordings for this device yet.");
                return;
            }
            RejectReparsePoint(folder);
            // Files are listed in reverse order of their path strings.
            foreach (var path in Directory.EnumerateFiles(folder, "*.mp4", SearchOption.TopDirectoryOnly).OrderByDescending(path => path))
            {
                // Recordings still being written carry this suffix and are left out.
                if (path.EndsWith(".partial.mp4", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var file = new FileInfo(path);
                if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
                if (filterDate.HasValue && file.CreationTime.Date != filterDate.Value)
                {
                    continue;
                }
                // Size is shown in megabytes to one decimal, e.g. 5,452,595 bytes / 1024 / 1024
                // gives 5.2 MB.
                files.Items.Add(new ListViewItem([file.Name, file.CreationTime.ToString("g"), $"{file.Length / 1024d / 1024d:F1} MB"])
                {
                    Tag = path,
                    ImageIndex = 0,
                    ToolTipText = file.Name
                });
            }
            status.Text = AppText.F($"{files.Items.Count} completed recording(s). Only this device's folder is shown.");
        }
        catch (Exception exception)
        {
            // Any failure, including a rejected reparse point, goes to the status bar; items added
            // before it stay listed.
            status.Text = Ui.Error(exception);
        }
        if (files.View == View.LargeIcon)
        {
            thumbnailTask = LoadThumbnailsAsync();
        }
    }

    private async Task DeleteFilteredAsync()
    {
        if (deleting || files.Items.Count == 0)
        {
            return;
        }
        // Paths are captured before the modal prompt, so the delete covers exactly what was
        // listed.
        var paths = files.Items.Cast<ListViewItem>().Select(item => (string)item.Tag!).ToArray();
        // No is the default button, so pressing Enter does not delete.
        var confirmation = MessageBox.Show(this, AppText.T("Are you sure you want to permanently delete all filtered videos?"),
            AppText.T("Delete all filtered videos"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (confirmation != DialogResult.Yes)
        {
            return;
        }
        await DeleteFilesAsync(paths);
    }

    private async Task DeleteFilesAsync(string[] paths)
    {
        // Only this method sets deleting, so a second delete started while one runs is ignored.
        if (deleting)
        {
            return;
        }
        deleting = true;
        try
        {
            // The running thumbnail load is waited for, not cancelled.
            await thumbnailTask;
            status.Text = AppText.T("Deleting selected video(s)...");
            // Deletion runs off the UI thread; a path whose directory is not exactly the device
            // folder, compared case-insensitively, stops the loop with an error, leaving earlier
            // files already deleted.
            await Task.Run(() =>
            {
                var root = Path.GetFullPath(folder);
                foreach (var path in paths)
                {
                    var full = Path.GetFullPath(path);
                    if (!string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(AppText.T("Refusing to delete a file outside this device folder."));
                    }
                    RejectReparsePoint(full);
                    File.Delete(full);
                }
            });
            // Cleared before refreshing because RefreshFiles returns early while deleting is set;
            // after an error no refresh happens and the finally clears the flag.
            deleting = false;
            RefreshFiles();
        }
        catch (Exception exception)
        {
            status.Text = Ui.Error(exception);
        }
        finally
        {
            deleting = false;
        }
    }

    private static Bitmap CreatePlaceholder()
    {
        // The placeholder matches the image list's 160 by 90 size: a dark fill with a light
        // triangle.
        var bitmap = new Bitmap(160, 90);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.FromArgb(23, 33, 48));
        using var brush = new SolidBrush(Color.FromArgb(190, 205, 225));
        graphics.FillPolygon(brush, [new Point(69, 27), new Point(69, 63), new Point(99, 45)]);
        return bitmap;
    }

    private async Task LoadThumbnailsAsync()
    {
        // Prevents a second concurrent run or a pointless run with no items.
        if (resourcesDisposed || thumbnailWork is not null || thumbnailsLoaded || files.Items.Count == 0)
        {
            return;
        }
        var work = new CancellationTokenSource();
        thumbnailWork = work;
        // Items are copied so the loop keeps its own list if a refresh clears the view.
        var items = files.Items.Cast<ListViewItem>().ToArray();
        string? firstError = null;
        try
        {
            foreach (var item in items)
            {
                work.Token.ThrowIfCancellationRequested();
                // Items that already have a thumbnail are skipped, so a retry only fetches the
                // missing ones.
                if (item.ImageIndex > 0)
                {
                    continue;
                }
                var result = await GalleryThumbnail.CreateAsync((string)item.Tag!, folder, work.Token);
                var image = result.Image;
                // After the await the form may be disposed or a refresh may have started a new
                // run; the image is then disposed and this run ends.
                if (resourcesDisposed || !ReferenceEquals(thumbnailWork, work))
                {
                    image?.Dispose();
                    return;
                }
                // On failure the first error is kept for the status bar, the item's tooltip shows
                // its error and it keeps the placeholder.
                if (image is null)
                {
                    firstError ??= result.Error;
                    item.ToolTipText = item.Text + Environment.NewLine + result.Error;
                    continue;
                }
                thumbnailImages.Add(image);
                thumbnails.Images.Add(image);
                item.ToolTipText = item.Text;
                item.ImageIndex = thumbnails.Images.Count - 1;
                // Only the changed item is redrawn.
                files.RedrawItems(item.Index, item.Index, false);
            }
            thumbnailsLoaded = firstError == null;
            if (firstError != null)
            {
                status.Text = firstError;
                status.AutoEllipsis = true;
                status.AccessibleDescription = firstError;
            }
            else
            {
                status.Text = AppText.F($"{files.Items.Count} completed recording(s). Only this device's folder is shown.");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Errors are shown only if this run is still current and the form is not disposed.
            if (!resourcesDisposed && ReferenceEquals(thumbnailWork, work))
            {
                status.Text = Ui.Error(exception);
            }
        }
        finally
        {
            // The field is cleared only if it still holds this run, so a newer run is not lost.
            if (ReferenceEquals(thumbnailWork, work))
            {
                thumbnailWork = null;
            }
            work.Dispose();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !resourcesDisposed)
        {
            // This flag stops RefreshFiles and any running loader from touching resources disposed
            // below.
            resourcesDisposed = true;
            thumbnailWork?.Cancel();
            calendarPopup.Dispose();
            fileMenu.Dispose();
            tooltips.Dispose();
            // The image list is detached from the view before it is disposed.
            files.LargeImageList = null;
            thumbnails.Dispose();
            foreach (var image in thumbnailImages)
            {
                image.Dispose();
            }
            thumbnailImages.Clear();
        }
        base.Dispose(disposing);
    }

    private static void RejectReparsePoint(string path)
    {
        // File.GetAttributes also works on directories, so this checks the device folder as well
        // as single files.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException(AppText.T("Device gallery folders cannot be symbolic links or junctions."));
        }
    }

    private void Play()
    {
        if (files.SelectedItems.Count != 1)
        {
            return;
        }
        try
        {
            var path = Path.GetFullPath((string)files.SelectedItems[0].Tag!);
            // Files outside the device folder are silently not played.
            if (!string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            RejectReparsePoint(folder);
            RejectReparsePoint(path);
            // The player is modal and disposed when its dialog closes.
            using var player = new PlaybackForm(Path.GetFileName(path), path, false, "", "");
            player.ShowDialog(this);
        }
        catch (Exception exception)
        {
            Ui.ShowError(this, exception);
        }
    }
}
