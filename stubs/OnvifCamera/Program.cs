// Stand-in for ONVIF IP cameras, which cannot be had here. It is not a camera's firmware: it answers
// what SelriNo's OnvifClient and DiscoveryService send, on 127.0.0.1 only.
// - ONVIF over HTTP: http://127.0.0.1:HTTP/camN/onvif/device_service (and …/media_service);
//   GetSystemDateAndTime without credentials, everything else only with a valid WS-Security
//   UsernameToken PasswordDigest, else a NotAuthorized SOAP fault. Two profiles: 1280×720 and 640×480.
// - WS-Discovery: a Probe on UDP 127.0.0.1:DISCOVERY is answered with one ProbeMatch per camera.
// - RTSP: each profile streams a looping test clip with sound (made by ffmpeg at start) through
//   libvlc's RTSP server; camera 1's main stream is also rtsp://127.0.0.1:RTSP/live.
// Options: --cameras 2 --username admin --password admin --http-port 8080 --discovery-port 3702 --rtsp-port 8554
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using LibVLCSharp.Shared;

namespace OnvifCamera;

internal static class Program
{
    private const string DeviceNs = "http://www.onvif.org/ver10/device/wsdl", MediaNs = "http://www.onvif.org/ver10/media/wsdl";
    private static readonly (string Token, int Width, int Height)[] Profiles = [("main", 1280, 720), ("sub", 640, 480)];
    private static int cameras = 2, httpPort = 8080, discoveryPort = 3702, rtspPort = 8554;
    private static string username = "admin", password = "admin";

    private static int Main(string[] args)
    {
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            var value = args[i + 1];
            switch (args[i])
            {
                case "--cameras": cameras = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "--username": username = value; break;
                case "--password": password = value; break;
                case "--http-port": httpPort = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "--discovery-port": discoveryPort = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "--rtsp-port": rtspPort = int.Parse(value, CultureInfo.InvariantCulture); break;
                default: Console.Error.WriteLine($"Unknown option {args[i]}"); return 2;
            }
        }
        var clips = Path.Combine(Path.GetTempPath(), "selrino-onvif-camera-" + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(clips);
        Core.Initialize();
        using var vlc = new LibVLC("--quiet", "--no-video-title-show");
        var players = new List<MediaPlayer>();
        foreach (var (token, width, height) in Profiles)
        {
            var clip = Path.Combine(clips, $"{width}x{height}.mp4");
            MakeClip(clip, width, height);
            for (var camera = 1; camera <= cameras; camera++)
                foreach (var path in camera == 1 && token == "main" ? new[] { StreamPath(camera, token), "live" } : [StreamPath(camera, token)])
                {
                    using var media = new Media(vlc, clip, FromType.FromPath, ":input-repeat=65535", ":sout-keep",
                        $":sout=#rtp{{sdp=rtsp://127.0.0.1:{rtspPort}/{path}}}");
                    var player = new MediaPlayer(media);
                    player.Play();
                    players.Add(player);
                }
        }
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
        http.Start();
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, discoveryPort));
        _ = Task.Run(() => ServeHttpAsync(http));
        _ = Task.Run(() => ServeDiscoveryAsync(udp));
        for (var wait = 0; wait < 100 && !players.All(p => p.IsPlaying); wait++) Thread.Sleep(100);
        Console.WriteLine($"ready: {cameras} camera(s), ONVIF http://127.0.0.1:{httpPort}/cam1/onvif/device_service, discovery 127.0.0.1:{discoveryPort}, rtsp://127.0.0.1:{rtspPort}/live");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static string StreamPath(int camera, string token) => $"cam{camera}/{token}";

    private static void MakeClip(string path, int width, int height)
    {
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-y -loglevel error -f lavfi -i testsrc=size={width}x{height}:rate=25 -f lavfi -i sine=frequency=440:sample_rate=48000 " +
            $"-t 10 -c:v libx264 -preset ultrafast -g 25 -pix_fmt yuv420p -c:a aac \"{path}\"") { UseShellExecute = false })!;
        ffmpeg.WaitForExit();
        if (ffmpeg.ExitCode != 0) throw new InvalidOperationException("ffmpeg could not make the test clip.");
    }

    private static async Task ServeHttpAsync(HttpListener http)
    {
        while (true)
        {
            var context = await http.GetContextAsync();
            _ = Task.Run(() =>
            {
                try { Answer(context); }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
                finally { context.Response.Close(); }
            });
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        var parts = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
        if (parts.Length != 3 || !parts[0].StartsWith("cam", StringComparison.Ordinal) || !int.TryParse(parts[0].Substring(3), out var camera) ||
            camera < 1 || camera > cameras || parts[1] != "onvif" || parts[2] is not ("device_service" or "media_service"))
        {
            context.Response.StatusCode = 404;
            return;
        }
        XDocument request;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) request = XDocument.Parse(reader.ReadToEnd());
        var soap = request.Root!.Name.Namespace;
        var operation = request.Descendants().First(e => e.Name.LocalName == "Body").Elements().First().Name.LocalName;
        string body;
        if (operation != "GetSystemDateAndTime" && !Authenticated(request))
        {
            context.Response.StatusCode = 400;
            body = Fault("ter:NotAuthorized", "Sender not authorized");
        }
        else
        {
            var service = $"http://127.0.0.1:{httpPort}/cam{camera}/onvif/";
            var now = DateTime.UtcNow;
            var token = Value(request, "ProfileToken");
            // Only these five operations are answered, with fixed profiles and capabilities; every
            // other operation gives an ActionNotSupported fault, where a real ONVIF device serves
            // many more.
            body = operation switch
            {
                "GetSystemDateAndTime" => $"<tds:GetSystemDateAndTimeResponse><tds:SystemDateAndTime><tt:DateTimeType>Manual</tt:DateTimeType><tt:UTCDateTime><tt:Time><tt:Hour>{now.Hour}</tt:Hour><tt:Minute>{now.Minute}</tt:Minute><tt:Second>{now.Second}</tt:Second></tt:Time><tt:Date><tt:Year>{now.Year}</tt:Year><tt:Month>{now.Month}</tt:Month><tt:Day>{now.Day}</tt:Day></tt:Date></tt:UTCDateTime></tds:SystemDateAndTime></tds:GetSystemDateAndTimeResponse>",
                "GetDeviceInformation" => $"<tds:GetDeviceInformationResponse><tds:Manufacturer>Stand-in</tds:Manufacturer><tds:Model>OnvifCamera</tds:Model><tds:FirmwareVersion>1.0</tds:FirmwareVersion><tds:SerialNumber>{camera}</tds:SerialNumber><tds:HardwareId>OnvifCamera</tds:HardwareId></tds:GetDeviceInformationResponse>",
                "GetCapabilities" => $"<tds:GetCapabilitiesResponse><tds:Capabilities><tt:Media><tt:XAddr>{service}media_service</tt:XAddr></tt:Media></tds:Capabilities></tds:GetCapabilitiesResponse>",
                "GetProfiles" => "<trt:GetProfilesResponse>" + string.Concat(Profiles.Select(p =>
                    $"<trt:Profiles token=\"{p.Token}\" fixed=\"true\"><tt:Name>{p.Token}</tt:Name><tt:VideoEncoderConfiguration token=\"{p.Token}\"><tt:Name>{p.Token}</tt:Name><tt:Encoding>H264</tt:Encoding><tt:Resolution><tt:Width>{p.Width}</tt:Width><tt:Height>{p.Height}</tt:Height></tt:Resolution></tt:VideoEncoderConfiguration></trt:Profiles>")) + "</trt:GetProfilesResponse>",
                "GetStreamUri" when Profiles.Any(p => p.Token == token) => $"<trt:GetStreamUriResponse><trt:MediaUri><tt:Uri>rtsp://127.0.0.1:{rtspPort}/{StreamPath(camera, token)}</tt:Uri><tt:InvalidAfterConnect>false</tt:InvalidAfterConnect><tt:InvalidAfterReboot>false</tt:InvalidAfterReboot><tt:Timeout>PT0S</tt:Timeout></trt:MediaUri></trt:GetStreamUriResponse>",
                "GetStreamUri" => Fault("ter:InvalidArgVal", "No such profile"),
                _ => Fault("ter:ActionNotSupported", "Not supported by this stand-in")
            };
            if (body.Contains("<s:Fault>")) context.Response.StatusCode = 400;
        }
        var reply = Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\"?><s:Envelope xmlns:s=\"{soap}\" xmlns:tds=\"{DeviceNs}\" xmlns:trt=\"{MediaNs}\" xmlns:tt=\"http://www.onvif.org/ver10/schema\" xmlns:ter=\"http://www.onvif.org/ver10/error\"><s:Body>{body}</s:Body></s:Envelope>");
        context.Response.ContentType = "application/soap+xml; charset=utf-8";
        context.Response.ContentLength64 = reply.Length;
        context.Response.OutputStream.Write(reply, 0, reply.Length);
    }

    private static string Fault(string code, string reason) =>
        $"<s:Fault><s:Code><s:Value>s:Sender</s:Value><s:Subcode><s:Value>{code}</s:Value></s:Subcode></s:Code><s:Reason><s:Text xml:lang=\"en\">{reason}</s:Text></s:Reason></s:Fault>";

    private static string Value(XContainer xml, string name) => xml.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";

    /// <summary>PasswordDigest = Base64(SHA1(nonce + created + password)).</summary>
    private static bool Authenticated(XDocument request)
    {
        if (Value(request, "Username") != username) return false;
        try
        {
            var nonce = Convert.FromBase64String(Value(request, "Nonce"));
            using var sha1 = SHA1.Create();
            var digest = sha1.ComputeHash(nonce.Concat(Encoding.UTF8.GetBytes(Value(request, "Created") + password)).ToArray());
            return Convert.ToBase64String(digest) == Value(request, "Password");
        }
        catch (FormatException) { return false; }
    }

    private static async Task ServeDiscoveryAsync(UdpClient udp)
    {
        while (true)
        {
            var received = await udp.ReceiveAsync();
            XDocument probe;
            try { probe = XDocument.Parse(Encoding.UTF8.GetString(received.Buffer)); }
            catch (System.Xml.XmlException) { continue; }
            var types = Value(probe, "Types");
            if (!probe.Descendants().Any(e => e.Name.LocalName == "Probe") || (types.Length > 0 && !types.Contains("NetworkVideoTransmitter"))) continue;
            for (var camera = 1; camera <= cameras; camera++)
            {
                var match = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
                    $"<s:Header><a:MessageID>uuid:{Guid.NewGuid()}</a:MessageID><a:RelatesTo>{SecurityElement.Escape(Value(probe, "MessageID"))}</a:RelatesTo><a:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</a:To><a:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches</a:Action></s:Header>" +
                    $"<s:Body><d:ProbeMatches><d:ProbeMatch><a:EndpointReference><a:Address>urn:uuid:5e1c0000-0000-4000-8000-{camera:D12}</a:Address></a:EndpointReference><d:Types>dn:NetworkVideoTransmitter</d:Types>" +
                    $"<d:Scopes>onvif://www.onvif.org/type/video_encoder onvif://www.onvif.org/name/Camera%20{camera} onvif://www.onvif.org/hardware/OnvifCamera</d:Scopes>" +
                    $"<d:XAddrs>http://127.0.0.1:{httpPort}/cam{camera}/onvif/device_service</d:XAddrs><d:MetadataVersion>1</d:MetadataVersion></d:ProbeMatch></d:ProbeMatches></s:Body></s:Envelope>";
                var bytes = Encoding.UTF8.GetBytes(match);
                await udp.SendAsync(bytes, bytes.Length, received.RemoteEndPoint);
            }
        }
    }
}
