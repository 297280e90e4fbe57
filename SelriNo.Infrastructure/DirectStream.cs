using SelriNo.Core;

namespace SelriNo.Infrastructure;

/// <summary>A camera reached by its RTSP address alone, without ONVIF.</summary>
public static class DirectStream
{
    public static ConnectionInfo Connection(string url, int width, int height)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "rtsp")
            throw new InvalidDataException("Enter an RTSP stream address that starts with rtsp://.");
        var profile = new MediaProfile("", "Direct RTSP", width, height);
        return new ConnectionInfo("", "", "", [profile], profile, url);
    }

    /// <summary>The direct RTSP address of the camera app at the ONVIF address's host.</summary>
    public static string ValsalinAddress(string onvifAddress)
    {
        OnvifClient.ValidateServiceUrl(onvifAddress);
        return new UriBuilder("rtsp", new Uri(onvifAddress).Host, 8554, "live").Uri.AbsoluteUri;
    }
}
