namespace SelriNo.Core;

/// <summary>A camera the user tested and saved.</summary>
public sealed class SavedDevice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Uuid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string ServiceUrl { get; set; } = "";
    public string Username { get; set; } = "";
    /// <summary>The password as AppStore.Protect stored it.</summary>
    public string ProtectedPassword { get; set; } = "";
    public string ProfileToken { get; set; } = "";
    public CameraConnectionMode ConnectionMode { get; set; }
    public string DirectStreamUrl { get; set; } = "";
    public int DirectStreamWidth { get; set; }
    public int DirectStreamHeight { get; set; }
    public bool StreamEnabled { get; set; } = true;

    /// <summary>The same camera: the same non-blank UUID, or the same ONVIF endpoint.</summary>
    public bool Matches(DiscoveredDevice device) =>
        (!string.IsNullOrWhiteSpace(Uuid) && Uuid.Equals(device.Uuid, StringComparison.OrdinalIgnoreCase)) ||
        string.Equals(DeviceIdentity.NormalizeUrl(ServiceUrl), DeviceIdentity.NormalizeUrl(device.ServiceUrl), StringComparison.OrdinalIgnoreCase);
}
