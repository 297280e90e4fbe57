/*
 * Opens MainForm on the shared UI thread over an AppStore in a fresh temp folder. The tests cover
 * live view, paged layouts, Record All, settings validation, closing, language switching, card
 * icons, and editing and deleting devices. Open saves the given AppData and builds the form from
 * store.Load(), so later store.Load() calls read what the form itself persisted. All and ButtonOf
 * are also used by DialogTests.
 */
using System.Windows.Forms;
using SelriNo.Core;
using SelriNo.Infrastructure;
using SelriNo.WinForms;
using Xunit;

namespace SelriNo.Tests;

[Collection("camera")]
public sealed class MainFormTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "selrino-app-" + Guid.NewGuid().ToString("N"));
    private MainForm? form;

    /// <summary>
    /// Dispose is synchronous, so it blocks on WaitFor. A form that was left open is closed before
    /// the folder is deleted.
    /// </summary>
    public void Dispose()
    {
        if (form is not null && !UiThread.Invoke(() => form.IsDisposed))
        {
            UiThread.Invoke(() => form.Close());
            UiThread.WaitFor(() => form.IsDisposed || !form.Visible).Wait();
        }
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// Points at fixture camera number with admin / admin, storing the password through
    /// AppStore.Protect as saved devices do.
    /// </summary>
    private static SavedDevice Camera(int number) => new()
    {
        Name = $"Camera {number}", IpAddress = "127.0.0.1", ServiceUrl = CameraFixture.ServiceUrl(number),
        Username = "admin", ProtectedPassword = AppStore.Protect("admin")
    };

    private AppStore Open(AppData data)
    {
        // Recordings go under the test folder, so tests find clips at folder/videos and Dispose
        // removes them.
        data.Settings.VideoFolder = Path.Combine(folder, "videos");
        var store = new AppStore(folder);
        store.Save(data);
        form = UiThread.Invoke(() => { var main = new MainForm(store, store.Load()); main.Show(); return main; });
        return store;
    }

    /// <summary>
    /// Walks depth first and yields a match before its own descendants, so matches nested inside
    /// matches are found too; root itself is never included.
    /// </summary>
    internal static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(child => (child is T match ? [match] : Enumerable.Empty<T>()).Concat(All<T>(child)));

    [Fact]
    public async Task ASavedCameraGoesLive()
    {
        var data = new AppData();
        data.Devices.Add(Camera(1));
        Open(data);
        await UiThread.WaitFor(() => All<DeviceCard>(form!).Single().IsAvailable, 40);
    }

    /// <summary>
    /// Takes the first match in walk order and throws if no button has that text.
    /// </summary>
    internal static Button ButtonOf(Control root, string text) => All<Button>(root).First(button => button.Text == text);

    [Fact]
    public async Task LayoutsPageTheCardsAndAreSaved()
    {
        var data = new AppData();
        // The streams are off, so no camera connection is needed and every card can appear at
        // once.
        for (var i = 0; i < 5; i++) data.Devices.Add(new SavedDevice { Name = $"Off {i}", StreamEnabled = false });
        var store = Open(data);
        // The default layout shows four cards a page, so five devices make "1 / 2" with four cards
        // and "2 / 2" with one.
        await UiThread.WaitFor(() => All<DeviceCard>(form!).Count() == 4);
        var pageLabel = UiThread.Invoke(() => All<Label>(form!).Single(label => label.Text == "1 / 2"));
        UiThread.Invoke(() => ButtonOf(form!, "›").PerformClick());
        Assert.Equal(("2 / 2", 1), UiThread.Invoke(() => (pageLabel.Text, All<DeviceCard>(form!).Count())));
        // The next-page button is disabled on the last page.
        Assert.False(UiThread.Invoke(() => ButtonOf(form!, "›").Enabled));
        // A 3×2 page holds six cards, so all five fit on one page.
        UiThread.Invoke(() => ButtonOf(form!, "▦ 3×2").PerformClick());
        Assert.Equal(("1 / 1", 5), UiThread.Invoke(() => (pageLabel.Text, All<DeviceCard>(form!).Count())));
        UiThread.Invoke(() => ButtonOf(form!, "☷ List").PerformClick());
        // The layout choice is written to the store as soon as it is clicked.
        Assert.Equal(DeviceLayout.List, store.Load().Settings.Layout);
        Assert.Equal(5, UiThread.Invoke(() => All<DeviceCard>(form!).Count()));
    }

    [Fact]
    public async Task RecordAllMakesAClip()
    {
        var data = new AppData();
        var device = Camera(2);
        data.Devices.Add(device);
        Open(data);
        var card = UiThread.Invoke(() => All<DeviceCard>(form!).Single());
        await UiThread.WaitFor(() => card.IsAvailable, 40);
        UiThread.Invoke(() => ButtonOf(form!, "Record All").PerformClick());
        await UiThread.WaitFor(() => card.IsRecording);
        await Task.Delay(3000);
        UiThread.Invoke(() => ButtonOf(form!, "Stop All").PerformClick());
        // Waiting for IsBusy to clear as well waits until stopping has finished, so the clip is
        // complete before the folder is read.
        await UiThread.WaitFor(() => !card.IsRecording && !card.IsBusy);
        // Exactly one file must exist, and its name without ".partial" shows the recording was
        // finished.
        var clip = Assert.Single(Directory.GetFiles(AppStore.DeviceFolder(Path.Combine(folder, "videos"), device.Id)));
        Assert.EndsWith(".mp4", clip);
        Assert.DoesNotContain(".partial", clip);
    }

    [Fact]
    public async Task SettingsRefuseAnUnusableFolder()
    {
        var videos = Path.Combine(folder, "chosen");
        // A relative folder and a zero storage limit are given so that the first Save is refused.
        var dialog = UiThread.Invoke(() => { var settings = new SettingsForm(new AppSettings { VideoFolder = "videos", MaximumStorageGb = 0 }); settings.Show(); return settings; });
        // Posted because the refusal shows a modal message box, found below by its type name.
        UiThread.Post(() => ButtonOf(dialog, "Save").PerformClick());
        await UiThread.WaitFor(() => Application.OpenForms.Cast<Form>().Any(open => open.GetType().Name.Contains("MessageBox")));
        UiThread.Invoke(() => Application.OpenForms.Cast<Form>().First(open => open.GetType().Name.Contains("MessageBox")).Close());
        // After the refusal the dialog stays open with no result.
        Assert.Equal((DialogResult.None, null), UiThread.Invoke(() => (dialog.DialogResult, (AppSettings?)dialog.Result)));
        UiThread.Invoke(() => { All<TextBox>(dialog).Single(box => box.Text == "videos").Text = videos; ButtonOf(dialog, "Save").PerformClick(); });
        // With an absolute folder the save succeeds, and the zero limit comes back as 0.1.
        Assert.Equal((DialogResult.OK, videos, 0.1m), UiThread.Invoke(() => (dialog.DialogResult, dialog.Result.VideoFolder, dialog.Result.MaximumStorageGb)));
        // Saving creates the chosen folder.
        Assert.True(Directory.Exists(videos));
        UiThread.Invoke(dialog.Dispose);
    }

    [Fact]
    public async Task ClosingFinalizesTheRecordingAndSavesTheWindowSize()
    {
        var data = new AppData();
        var device = Camera(1);
        data.Devices.Add(device);
        var store = Open(data);
        var card = UiThread.Invoke(() => All<DeviceCard>(form!).Single());
        await UiThread.WaitFor(() => card.IsAvailable, 40);
        // The size is set before recording starts, and the close later must persist it.
        UiThread.Invoke(() => { form!.Size = new System.Drawing.Size(900, 700); All<RecordButton>(card).Single().PerformClick(); });
        await UiThread.WaitFor(() => card.IsRecording);
        await Task.Delay(3000);
        UiThread.Invoke(() => form!.Close());
        await UiThread.WaitFor(() => form!.IsDisposed);
        // Closing while recording must still finish the clip, so no ".partial" file is left.
        var clip = Assert.Single(Directory.GetFiles(AppStore.DeviceFolder(Path.Combine(folder, "videos"), device.Id)));
        Assert.DoesNotContain(".partial", clip);
        var settings = store.Load().Settings;
        Assert.Equal((900, 700), (settings.WindowWidth, settings.WindowHeight));
    }

    [Fact]
    public async Task ALanguageRetranslatesTheOpenWindowAndIsSaved()
    {
        var data = new AppData();
        data.Devices.Add(new SavedDevice { Name = "Off", StreamEnabled = false });
        var store = Open(data);
        await UiThread.WaitFor(() => All<DeviceCard>(form!).Any());
        // The language menu is a private field, reached by reflection; each item's Tag holds a
        // language code.
        var menu = (ContextMenuStrip)typeof(MainForm).GetField("languageMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(form);
        void Choose(string code) => UiThread.Invoke(() => menu.Items.Cast<ToolStripMenuItem>().Single(item => (string)item.Tag! == code).PerformClick());
        // The finally block chooses "en" again even when an assertion fails, so the English text
        // checked at the end and used by the other tests is restored.
        try
        {
            Choose("de");
            Assert.True(UiThread.Invoke(() => All<Button>(form!).Any(button => button.Text == "Suchen") && All<Button>(form!).Any(button => button.Text == "Alle aufnehmen")));
            Assert.Equal("de", store.Load().Settings.LanguageCode);
            // Posted because the button opens the settings dialog and the call must not wait on
            // it.
            UiThread.Post(() => ButtonOf(form!, "Einstellungen").PerformClick());
            await UiThread.WaitFor(() => Application.OpenForms.OfType<SettingsForm>().Any());
            var settings = UiThread.Invoke(() => Application.OpenForms.OfType<SettingsForm>().Single());
            Assert.Equal(("Anwendungseinstellungen", true), UiThread.Invoke(() => (settings.Text, All<Button>(settings).Any(button => button.Text == "Speichern"))));
            UiThread.Invoke(settings.Close);
            await UiThread.WaitFor(() => !Application.OpenForms.OfType<SettingsForm>().Any());
            Choose("ja");
            Assert.True(UiThread.Invoke(() => All<Label>(form!).Any(label => label.Text == "ストリームオフ") && All<Button>(form!).Any(button => button.Text == "スキャン")));
        }
        finally { Choose("en"); }
        Assert.True(UiThread.Invoke(() => All<Button>(form!).Any(button => button.Text == "Scan")));
    }

    /// <summary>
    /// Card icon buttons are found by AccessibleName.
    /// </summary>
    private static DeviceIconButton IconOf(Control card, string name) => All<DeviceIconButton>(card).Single(button => button.AccessibleName == name);

    [Fact]
    public async Task CardControlsTurnTheStreamOffAndShowItFullScreen()
    {
        var data = new AppData();
        data.Devices.Add(Camera(1));
        var store = Open(data);
        var card = UiThread.Invoke(() => All<DeviceCard>(form!).Single());
        await UiThread.WaitFor(() => card.IsAvailable, 40);
        // Posted because the overlay click opens the full-screen window.
        UiThread.Post(() => All<VideoOverlayButton>(card).Single().PerformClick());
        await UiThread.WaitFor(() => Application.OpenForms.OfType<FullScreenVideoForm>().Any());
        var video = UiThread.Invoke(() => All<LibVLCSharp.WinForms.VideoView>(Application.OpenForms.OfType<FullScreenVideoForm>().Single()).Single());
        UiThread.Invoke(() => Application.OpenForms.OfType<FullScreenVideoForm>().Single().Close());
        // After the full-screen window closes, the card must hold the same VideoView instance
        // again, and its stream-off icon must be selectable before it is clicked.
        await UiThread.WaitFor(() => !Application.OpenForms.OfType<FullScreenVideoForm>().Any() && All<LibVLCSharp.WinForms.VideoView>(card).Contains(video)
            && IconOf(card, "Turn stream off").CanSelect);
        UiThread.Invoke(() => IconOf(card, "Turn stream off").PerformClick());
        await UiThread.WaitFor(() => !card.IsAvailable && All<Label>(card).Any(label => label.Text == "● Off"));
        // Turning the stream off is saved to the store.
        Assert.False(store.Load().Devices.Single().StreamEnabled);
    }

    [Fact]
    public async Task ADeviceIsEditedFromItsCardAndDeletedWithItsVideosKept()
    {
        var data = new AppData();
        // The stream is off, so the card needs no connection, while ServiceUrl still gives the
        // edit dialog a camera address.
        var device = new SavedDevice { Name = "Porch", ServiceUrl = CameraFixture.ServiceUrl(1), StreamEnabled = false };
        data.Devices.Add(device);
        var store = Open(data);
        var videos = AppStore.DeviceFolder(Path.Combine(folder, "videos"), device.Id);
        Directory.CreateDirectory(videos);
        // An empty clip in the device folder shows whether deleting the device keeps its
        // recordings.
        File.WriteAllText(Path.Combine(videos, "kept.mp4"), "");
        var card = UiThread.Invoke(() => All<DeviceCard>(form!).Single());
        UiThread.Post(() => IconOf(card, "Device settings").PerformClick());
        await UiThread.WaitFor(() => Application.OpenForms.OfType<DeviceSettingsForm>().Any());
        var dialog = UiThread.Invoke(() => Application.OpenForms.OfType<DeviceSettingsForm>().Single());
        // The dialog is filled from the saved device, so one of its text boxes holds the name.
        Assert.Contains(UiThread.Invoke(() => All<TextBox>(dialog).Select(box => box.Text).ToArray()), text => text == "Porch");
        UiThread.Invoke(dialog.Close);
        // The main window ignores commands until the edit has ended, so the delete is clicked until it is taken.
        await UiThread.WaitFor(() =>
        {
            var present = All<DeviceCard>(form!).Contains(card);
            if (present) IconOf(card, "Delete device from list").PerformClick();
            return !present;
        });
        Assert.Empty(store.Load().Devices);
        Assert.True(File.Exists(Path.Combine(videos, "kept.mp4")));
    }
}
