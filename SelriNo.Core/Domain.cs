// Models shared by every runtime surface.
namespace SelriNo.Core;

/// <summary>A camera found by WS-Discovery.</summary>
public sealed record DiscoveredDevice(
    string Uuid,
    string ServiceUrl,
    string IpAddress,
    string Name,
    string Model);

/// <summary>An ONVIF media profile on a device.</summary>
public sealed record MediaProfile(string Token, string Name, int Width, int Height)
{
    /// <summary>Profiles without stream dimensions show only their name.</summary>
    public override string ToString() => Width > 0 ? $"{Name} ({Width}×{Height})" : Name;
}

/// <summary>Everything resolved when opening a device.</summary>
public sealed record ConnectionInfo(
    string Manufacturer,
    string Model,
    string MediaUrl,
    IReadOnlyList<MediaProfile> Profiles,
    MediaProfile SelectedProfile,
    string StreamUrl);

/// <summary>
/// Makes two spellings of the same ONVIF endpoint compare equal — most
/// commonly the discovery URL versus the URL in the device's own capabilities.
/// </summary>
public static class DeviceIdentity
{
    public static string NormalizeUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
            ? uri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.Unescaped)
                 .TrimEnd('/')
            : value.Trim().TrimEnd('/');
}
