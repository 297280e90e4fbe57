using System.Net;
using System.Net.Sockets;
using SelriNo.Core;
using SelriNo.Infrastructure;
using Xunit;

namespace SelriNo.Tests;

public sealed class OnvifTests
{
    [Theory]
    [InlineData("rtsp://10.0.0.5/onvif")]
    [InlineData("http://admin:pw@10.0.0.5/onvif")]
    [InlineData("10.0.0.5/onvif")]
    public void OnlyPlainHttpServiceAddressesAreAccepted(string url)
    {
        Assert.Throws<ArgumentException>(() => OnvifClient.ValidateServiceUrl(url));
        OnvifClient.ValidateServiceUrl("https://10.0.0.5:8443/onvif/device_service");
    }

    [Fact]
    public void LocalHostsInCameraRepliesPointBackAtTheCamera()
    {
        Assert.Equal("http://10.0.0.5:8080/onvif/media", OnvifClient.RepairHost("http://0.0.0.0:8080/onvif/media", "10.0.0.5"));
        Assert.Equal("rtsp://10.0.0.5:554/live", OnvifClient.RepairHost("rtsp://127.0.0.1:554/live", "10.0.0.5"));
        Assert.Equal("rtsp://10.0.0.7/live", OnvifClient.RepairHost("rtsp://10.0.0.7/live", "10.0.0.5"));
    }

    [Fact]
    public void StreamCredentialsAreEscapedIntoTheAuthority()
    {
        Assert.Equal("rtsp://ad%40min:p%3Aw%2F@10.0.0.5:8554/live?x=1", OnvifClient.AuthenticatedStreamUrl("rtsp://10.0.0.5:8554/live?x=1", "ad@min", "p:w/"));
        Assert.Equal("rtsp://10.0.0.5/live", OnvifClient.AuthenticatedStreamUrl("rtsp://10.0.0.5/live", "", "pw"));
    }

    [Fact]
    public void DirectStreamsAreRtspOnly()
    {
        var info = DirectStream.Connection("rtsp://10.0.0.5:8554/live", 1280, 720);
        Assert.Equal("rtsp://10.0.0.5:8554/live", info.StreamUrl);
        Assert.Equal(("", 1280, 720), (info.SelectedProfile.Token, info.SelectedProfile.Width, info.SelectedProfile.Height));
        Assert.Equal(info.SelectedProfile, Assert.Single(info.Profiles));
        Assert.Throws<InvalidDataException>(() => DirectStream.Connection("http://10.0.0.5/live", 0, 0));
        Assert.Equal("rtsp://10.0.0.5:8554/live", DirectStream.ValsalinAddress("http://10.0.0.5:8080/onvif/device_service"));
        Assert.Throws<ArgumentException>(() => DirectStream.ValsalinAddress("10.0.0.5"));
    }

    [Fact]
    public async Task AClosedPortGivesTheConnectMessage()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var client = new OnvifClient("admin", "admin");
        var error = await Assert.ThrowsAsync<OnvifRequestException>(() => client.ConnectAsync($"http://127.0.0.1:{port}/onvif/device_service", null, ResolutionPreference.Standard, CancellationToken.None));
        Assert.Contains("Could not connect to the camera's ONVIF port", error.Message);
    }
}
