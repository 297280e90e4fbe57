/*
 * Drives ScanForm, DeviceSettingsForm, GalleryForm, PlaybackForm and AboutForm on the shared UI
 * thread using the UiThread helpers and the All and ButtonOf finders from MainFormTests. Clicks
 * that open another window are posted rather than invoked. The test then polls
 * Application.OpenForms until that window appears. Each test instance works in its own temp
 * folder, deleted in Dispose.
 */
using System.Diagnostics;
using System.Windows.Forms;
using SelriNo.Core;
using SelriNo.Infrastructure;
using SelriNo.WinForms;
using Xunit;
using static SelriNo.Tests.MainFormTests;

namespace SelriNo.Tests;

[Collection("camera")]
public sealed class DialogTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "selrino-dialogs-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public async Task ScanListsCamerasAndTheDeviceDialogTestsAndSavesOne()
    {
        var data = new AppData();
        // The form gets data.Devices.Add as its save callback, so a saved device appears in
        // data.Devices; the third callback does nothing.
        var scan = UiThread.Invoke(() => { var form = new ScanForm(data, data.Devices.Add, _ => Task.CompletedTask); form.Show(); return form; });
        var list = UiThread.Invoke(() => All<ListView>(scan).Single());
        // Rescan being enabled again is taken as the sign that the scan has finished.
        await UiThread.WaitFor(() => list.Items.Count == 2 && ButtonOf(scan, "Rescan").Enabled);
        // Column 3 holds each camera's status, and both rows read "New" because data starts with
        // no devices.
        Assert.All(UiThread.Invoke(() => list.Items.Cast<ListViewItem>().Select(item => item.SubItems[3].Text).ToArray()), status => Assert.Equal("New", status));
        UiThread.Invoke(() => list.Items.Cast<ListViewItem>().Single(item => item.Text == "Camera 1").Selected = true);
        // Posted so this call does not wait on the device dialog the click opens.
        UiThread.Post(() => ButtonOf(scan, "Open selected").PerformClick());
        await UiThread.WaitFor(() => Application.OpenForms.OfType<DeviceSettingsForm>().Any());
        var device = UiThread.Invoke(() => Application.OpenForms.OfType<DeviceSettingsForm>().Single());
        var status = UiThread.Invoke(() => All<TextBox>(device).Single(box => box.Name == "LocalizedOutput"));
        // The Test Connection button is disabled while a test runs, so waiting for it to be
        // enabled again waits for the result.
        async Task TestWith(string password)
        {
            UiThread.Invoke(() =>
            {
                All<TextBox>(device).Single(box => box.Name == "cameraUsername").Text = "admin";
                All<TextBox>(device).Single(box => box.Name == "cameraPassword").Text = password;
                ButtonOf(device, "Test Connection").PerformClick();
            });
            await UiThread.WaitFor(() => ButtonOf(device, "Test Connection").Enabled);
        }
        await TestWith("wrong");
        Assert.Contains("authentication was rejected", UiThread.Invoke(() => status.Text));
        await TestWith("admin");
        // Camera 1 reports two profiles, matching the two resolutions checked in CameraTests.
        Assert.StartsWith("Connected: Stand-in OnvifCamera. 2 profile(s) available.", UiThread.Invoke(() => status.Text));
        UiThread.Invoke(() => ButtonOf(device, "Save ONVIF Device").PerformClick());
        await UiThread.WaitFor(() => !Application.OpenForms.OfType<DeviceSettingsForm>().Any());
        var saved = Assert.Single(data.Devices);
        // The saved password round-trips through AppStore.Protect and Unprotect, and the device
        // keeps camera 1's URL with the "main" profile token.
        Assert.Equal((CameraConnectionMode.Onvif, CameraFixture.ServiceUrl(1), "main", "admin"), (saved.ConnectionMode, saved.ServiceUrl, saved.ProfileToken, AppStore.Unprotect(saved.ProtectedPassword)));
        // After the save the same row's status turns from "New" to "Exist".
        Assert.Equal("Exist", UiThread.Invoke(() => list.Items.Cast<ListViewItem>().Single(item => item.Text == "Camera 1").SubItems[3].Text));
        UiThread.Invoke(scan.Close);
    }

    [Fact]
    public async Task GalleryListsCompletedRecordingsWithThumbnailsAndDeletesOne()
    {
        var camera = new SavedDevice { Name = "Door" };
        var folder = AppStore.DeviceFolder(root, camera.Id);
        Directory.CreateDirectory(folder);
        // Each clip is a one-second 320×240 H.264 test pattern, named in the same timestamp shape
        // the recorder uses.
        foreach (var name in new[] { "20260101-100000", "20260102-100000" })
            using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-loglevel error -f lavfi -i testsrc=size=320x240:rate=5 -t 1 -c:v libx264 \"{Path.Combine(folder, name)}.mp4\"") { UseShellExecute = false })!)
                ffmpeg.WaitForExit();
        // An empty ".partial.mp4" file stands for an unfinished recording and must not be listed,
        // so only two items are expected.
        File.WriteAllText(Path.Combine(folder, "20260103-100000.partial.mp4"), "");
        var gallery = UiThread.Invoke(() => { var form = new GalleryForm(camera, root); form.Show(); return form; });
        var files = UiThread.Invoke(() => All<ListView>(gallery).Single());
        await UiThread.WaitFor(() => files.Items.Count == 2);
        // The clip with the greater name is listed first, so item 1 is the older one.
        Assert.Equal("20260102-100000.mp4", UiThread.Invoke(() => files.Items[0].Text));
        UiThread.Invoke(() => All<Button>(gallery).Single(button => button.AccessibleName == "Icon View").PerformClick());
        await UiThread.WaitFor(() => files.Items.Cast<ListViewItem>().All(item => item.ImageIndex > 0));
        // Selecting item 1 and using the first context-menu entry removes the older clip, which
        // the next lines check on disk.
        UiThread.Invoke(() => { files.Items[1].Selected = true; files.ContextMenuStrip!.Items[0].PerformClick(); });
        await UiThread.WaitFor(() => files.Items.Count == 1);
        Assert.False(File.Exists(Path.Combine(folder, "20260101-100000.mp4")));
        UiThread.Invoke(gallery.Close);
    }

    [Fact]
    public async Task PlaybackPlaysARecording()
    {
        Directory.CreateDirectory(root);
        var clip = Path.Combine(root, "clip.mp4");
        using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-loglevel error -f lavfi -i testsrc=size=320x240:rate=5 -t 10 -c:v libx264 \"{clip}\"") { UseShellExecute = false })!)
            ffmpeg.WaitForExit();
        // Opens a generated ten-second clip, long enough for it to still be playing when checked.
        var playback = UiThread.Invoke(() => { var form = new PlaybackForm("clip.mp4", clip, false, "", ""); form.Show(); return form; });
        await UiThread.WaitFor(() => All<LibVLCSharp.WinForms.VideoView>(playback).Single().MediaPlayer!.IsPlaying);
        UiThread.Invoke(playback.Close);
    }

    [Fact]
    public async Task TheAboutLinkHandsItsAddressToXdgOpen()
    {
        Directory.CreateDirectory(root);
        var received = Path.Combine(root, "received.txt");
        var browser = Path.Combine(root, "browser.sh");
        // The script writes its first argument to received.txt, and BROWSER points xdg-open at the
        // script, so the file shows which address the link opened.
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" > \"{received}\"\n");
        // Without the execute bit the script could not be started as a browser.
        Process.Start("chmod", $"+x \"{browser}\"")!.WaitForExit();
        Environment.SetEnvironmentVariable("BROWSER", browser);
        var about = UiThread.Invoke(() => { var form = new AboutForm(); form.Show(); return form; });
        var link = UiThread.Invoke(() => All<LinkLabel>(about).Single());
        // A failed start shows a modal error, so the click is posted.
        UiThread.Post(() => typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]));
        // The script runs in its own process, so the test polls until the file exists and has
        // content.
        await UiThread.WaitFor(() => File.Exists(received) && File.ReadAllText(received).Length > 0);
        Assert.Equal("https://www.camera-vendor.example/what-is-onvif-and-rtsp.html", File.ReadAllText(received).Trim());
        Assert.True(UiThread.Invoke(() => link.LinkVisited));
        UiThread.Invoke(about.Close);
    }
}
