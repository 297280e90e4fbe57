/*
 * Starts OnvifCamera.exe under mono on HTTP port 18080 once for the xunit "camera" collection. It
 * blocks until the process prints its ready line and kills the process when the collection ends.
 * ServiceUrl builds each camera's device-service address on that port.
 */
using System.Diagnostics;
using Xunit;

namespace SelriNo.Tests;

/// <summary>Runs the camera stand-in from stubs/ (two cameras, admin / admin) for the tests that need a camera.</summary>
public sealed class CameraFixture : IDisposable
{
    private readonly Process camera;

    public CameraFixture()
    {
        // Set in this process before the start, so both the child process and the discovery code
        // under test see the same endpoint.
        Environment.SetEnvironmentVariable("SELRINO_DISCOVERY_ENDPOINT", "127.0.0.1:3702");
        camera = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OnvifCamera.exe")}\" --http-port 18080")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        var ready = camera.StandardOutput.ReadLineAsync();
        // If no line arrives within 60 seconds, or the first line does not start with "ready", the
        // constructor throws and every test in the collection fails.
        if (!ready.Wait(TimeSpan.FromSeconds(60)) || ready.Result?.StartsWith("ready") != true)
            throw new InvalidOperationException("The camera stand-in did not start.");
    }

    public static string ServiceUrl(int camera) => $"http://127.0.0.1:18080/cam{camera}/onvif/device_service";

    public void Dispose()
    {
        camera.Kill();
        camera.Dispose();
    }
}

[CollectionDefinition("camera")]
public sealed class CameraCollection : ICollectionFixture<CameraFixture>;
