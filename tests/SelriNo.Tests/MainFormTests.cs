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

    public void Dispose()
    {
        if (form is not null)
        {
            UiThread.Invoke(() => form.Close());
            UiThread.WaitFor(() => form.IsDisposed || !form.Visible).Wait();
        }
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    private static SavedDevice Camera(int number) => new()
    {
        Name = $"Camera {number}", IpAddress = "127.0.0.1", ServiceUrl = CameraFixture.ServiceUrl(number),
        Username = "admin", ProtectedPassword = AppStore.Protect("admin")
    };

    private AppStore Open(AppData data)
    {
        data.Settings.VideoFolder = Path.Combine(folder, "videos");
        var store = new AppStore(folder);
        store.Save(data);
        form = UiThread.Invoke(() => { var main = new MainForm(store, store.Load()); main.Show(); return main; });
        return store;
    }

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
}
