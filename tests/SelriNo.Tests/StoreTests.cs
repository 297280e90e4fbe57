using SelriNo.Core;
using SelriNo.Infrastructure;
using Xunit;

namespace SelriNo.Tests;

public sealed class StoreTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "selrino-store-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public void SavedDataComesBackOnLoad()
    {
        var store = new AppStore(folder);
        Assert.Empty(store.Load().Devices);
        var data = new AppData();
        data.Settings.Layout = DeviceLayout.Grid3x3;
        data.Settings.LanguageCode = "de";
        data.Devices.Add(new SavedDevice { Name = "Door", ConnectionMode = CameraConnectionMode.DirectRtsp, StreamEnabled = false, ProtectedPassword = AppStore.Protect("secret") });
        store.Save(data);
        data.Settings.WindowWidth = 999;
        store.Save(data);

        var loaded = new AppStore(folder).Load();
        Assert.Equal(DeviceLayout.Grid3x3, loaded.Settings.Layout);
        Assert.Equal(999, loaded.Settings.WindowWidth);
        Assert.Equal("de", loaded.Settings.LanguageCode);
        var device = Assert.Single(loaded.Devices);
        Assert.Equal((data.Devices[0].Id, "Door", CameraConnectionMode.DirectRtsp, false), (device.Id, device.Name, device.ConnectionMode, device.StreamEnabled));
        Assert.Equal("secret", AppStore.Unprotect(device.ProtectedPassword));
    }

    [Fact]
    public void FailedSaveLeavesTheLastGoodFile()
    {
        var store = new AppStore(folder);
        var data = new AppData();
        data.Settings.ClipSeconds = 30;
        store.Save(data);
        var file = Directory.GetFiles(folder).Single();
        // A folder where the temporary file would go makes the write fail.
        Directory.CreateDirectory(file + ".tmp");
        data.Settings.ClipSeconds = 90;
        Assert.ThrowsAny<Exception>(() => store.Save(data));
        Assert.Equal(30, store.Load().Settings.ClipSeconds);
    }

    [Fact]
    public void PasswordsAreNotStoredInPlainText()
    {
        Assert.Equal("", AppStore.Protect(""));
        Assert.Equal("", AppStore.Unprotect(""));
        var protectedPassword = AppStore.Protect("p@ss wörd");
        Assert.DoesNotContain("p@ss", protectedPassword);
        Assert.Equal("p@ss wörd", AppStore.Unprotect(protectedPassword));
        var tampered = Convert.FromBase64String(protectedPassword);
        tampered[tampered.Length / 2] ^= 0xFF;
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => AppStore.Unprotect(Convert.ToBase64String(tampered)));
    }

    [Fact]
    public void SavedDeviceMatchesByUuidOrEndpoint()
    {
        var saved = new SavedDevice { Uuid = "urn:uuid:AB", ServiceUrl = "http://10.0.0.5:80/onvif/device_service" };
        Assert.True(saved.Matches(new DiscoveredDevice("urn:uuid:ab", "http://10.0.0.9/x", "10.0.0.9", "", "")));
        Assert.True(saved.Matches(new DiscoveredDevice("other", "HTTP://10.0.0.5/onvif/device_service/", "10.0.0.5", "", "")));
        Assert.False(saved.Matches(new DiscoveredDevice("other", "http://10.0.0.6/onvif/device_service", "10.0.0.6", "", "")));
        var blank = new SavedDevice { ServiceUrl = "http://10.0.0.5/onvif/device_service" };
        Assert.False(blank.Matches(new DiscoveredDevice("", "http://10.0.0.6/onvif/device_service", "10.0.0.6", "", "")));
    }
}
