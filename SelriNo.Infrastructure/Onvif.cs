/*
 * Talks ONVIF SOAP over HTTP to an IP camera and resolves an RTSP stream address for one of its
 * media profiles. ConnectAsync reads the camera clock first, without authentication, so later
 * digest-authenticated calls carry timestamps in camera time. It then reads device information and
 * capabilities, follows the advertised Media service address, lists and selects a profile, and
 * asks GetStreamUri for that profile. Every request goes through CallAsync, which tries several
 * SOAP envelope and header formats and remembers the one each URL accepted. Failures surface as
 * OnvifRequestException, whose message shows the endpoint without credentials or query.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SelriNo.Core;
using System.Xml;
using System.Xml.Linq;

namespace SelriNo.Infrastructure;

/// <summary>
/// One instance keeps the clock offset and per-URL format choices across calls, so later requests
/// to the same camera reuse what ConnectAsync learned.
/// </summary>
public sealed class OnvifClient(string username, string password) : IDisposable
{
    private const string DeviceNs = "http://www.onvif.org/ver10/device/wsdl", MediaNs = "http://www.onvif.org/ver10/media/wsdl";
    /// <summary>
    /// The handler credentials answer HTTP authentication challenges, separately from the
    /// WS-Security header. The 10-second timeout surfaces as a cancellation that CallAsync reports
    /// as a timeout.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { Credentials = new NetworkCredential(username, password), AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 2_000_000 };
    /// <summary>
    /// Camera UTC minus local UTC: a camera reading 12:00:30 while the local clock reads 12:00:00
    /// gives +30 seconds. It stays zero until a clock reading succeeds.
    /// </summary>
    private TimeSpan clockOffset;
    /// <summary>
    /// Maps an exact service URL string to the format index (0, 1 or 2) that last produced a
    /// successful response.
    /// </summary>
    private readonly Dictionary<string, int> requestFormats = new(StringComparer.Ordinal);

    public async Task<ConnectionInfo> ConnectAsync(string serviceUrl, string? preferredToken, ResolutionPreference resolution, CancellationToken cancellation)
    {
        ValidateServiceUrl(serviceUrl);
        var host = new Uri(serviceUrl).Host;
        try
        {
            // This call is unauthenticated because the digest needs the camera's clock first.
            // Listed failures leave the previous offset in place; only a caller cancellation is
            // rethrown.
            var utc = (await CallAsync(serviceUrl, DeviceNs, "GetSystemDateAndTime", "", cancellation, authenticate: false)).Descendants().FirstOrDefault(e => e.Name.LocalName == "UTCDateTime");
            // A missing part yields "" from Value, so int.Parse throws FormatException, which the
            // catch below absorbs.
            int T(string part) => int.Parse(Value(utc!, part), CultureInfo.InvariantCulture);
            if (utc is not null)
                clockOffset = new DateTimeOffset(T("Year"), T("Month"), T("Day"), T("Hour"), T("Minute"), T("Second"), TimeSpan.Zero) - DateTimeOffset.UtcNow;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or FormatException or ArgumentOutOfRangeException or TaskCanceledException) { cancellation.ThrowIfCancellationRequested(); }
        var info = await CallAsync(serviceUrl, DeviceNs, "GetDeviceInformation", "", cancellation);
        var capabilities = await CallAsync(serviceUrl, DeviceNs, "GetCapabilities", "<v:Category>Media</v:Category>", cancellation);
        var media = capabilities.Descendants().FirstOrDefault(e => e.Name.LocalName == "Media");
        // Value searches all descendants, so XAddr is taken from anywhere inside the Media
        // element.
        var mediaUrl = media is null ? "" : Value(media, "XAddr");
        if (string.IsNullOrWhiteSpace(mediaUrl)) throw new InvalidDataException("This camera did not advertise an ONVIF Media service.");
        // Cameras may advertise a wildcard or loopback host; it is replaced with the host the user
        // entered.
        mediaUrl = RepairHost(mediaUrl, host);
        ValidateServiceUrl(mediaUrl);
        var profilesXml = await CallAsync(mediaUrl, MediaNs, "GetProfiles", "", cancellation);
        var profiles = profilesXml.Descendants().Where(e => e.Name.LocalName == "Profiles").Select(e =>
        {
            var config = e.Descendants().FirstOrDefault(x => x.Name.LocalName == "VideoEncoderConfiguration");
            var res = config?.Descendants().FirstOrDefault(x => x.Name.LocalName == "Resolution");
            // A missing or unparsable resolution leaves width and height at 0, so such a profile
            // only matches in Standard mode.
            _ = int.TryParse(res is null ? "" : Value(res, "Width"), out var w); _ = int.TryParse(res is null ? "" : Value(res, "Height"), out var h);
            // A profile without a Name falls back to its token as the display name.
            var token = (string?)e.Attribute("token") ?? ""; return new MediaProfile(token, Value(e, "Name") is { Length: > 0 } n ? n : token, w, h);
        }).Where(p => p.Token.Length > 0).ToArray();
        if (profiles.Length == 0) throw new InvalidDataException("No ONVIF media profiles were returned.");
        MediaProfile selected;
        if (resolution == ResolutionPreference.Standard)
            selected = profiles.FirstOrDefault(p => p.Token == preferredToken) ?? profiles[0];
        else
        {
            // Every preference other than HD and VGA, Standard excepted, means 1920×1080; only
            // exact width and height matches are accepted.
            var (width, height) = resolution switch { ResolutionPreference.HD => (1280, 720), ResolutionPreference.VGA => (640, 480), _ => (1920, 1080) };
            // Only an exact size match is accepted, so a 1920×1088 profile does not satisfy a
            // 1920×1080 request.
            selected = profiles.FirstOrDefault(p => p.Width == width && p.Height == height)
                ?? throw new InvalidDataException($"Requested {width}×{height} is unavailable. Choose Standard or another resolution. Available: {string.Join(", ", profiles.Select(p => p.ToString()))}");
        }
        var stream = await GetStreamUrlAsync(mediaUrl, selected.Token, host, cancellation);
        return new ConnectionInfo(Value(info, "Manufacturer"), Value(info, "Model"), mediaUrl, profiles, selected, stream);
    }
    /// <summary>Resolves the camera's current RTSP URI for one validated media profile.</summary>
    public async Task<string> GetStreamUrlAsync(string mediaUrl, string token, string host, CancellationToken cancellation)
    {
        // The v: prefix is rewritten to the media prefix in CallAsync. The token is escaped so
        // that it cannot break the XML body.
        const string stream = "<v:StreamSetup><tt:Stream>RTP-Unicast</tt:Stream><tt:Transport><tt:Protocol>RTSP</tt:Protocol></tt:Transport></v:StreamSetup><v:ProfileToken>";
        var streamUri = Value(await CallAsync(mediaUrl, MediaNs, "GetStreamUri", stream + Escape(token) + "</v:ProfileToken>", cancellation), "Uri");
        if (!Uri.TryCreate(RepairHost(streamUri, host), UriKind.Absolute, out var rtsp) || rtsp.Scheme != "rtsp") throw new InvalidDataException("The camera did not return a supported RTSP stream URL.");
        // Any user info in the returned URI is removed. AuthenticatedStreamUrl can add credentials
        // back when needed.
        return new UriBuilder(rtsp) { UserName = "", Password = "" }.Uri.AbsoluteUri;
    }
    private async Task<XDocument> CallAsync(string url, string ns, string operation, string body, CancellationToken cancellation, bool authenticate = true)
    {
        ValidateServiceUrl(url);
        // Most cameras require SOAP 1.2, but older ONVIF implementations require SOAP 1.1.
        var formats = new[] { requestFormats.GetValueOrDefault(url), 0, 1, 2 }.Distinct().ToArray();
        for (var i = 0; i < formats.Length; i++)
        {
            var format = formats[i];
            var soap11 = format == 2;
            var env = soap11 ? "http://schemas.xmlsoap.org/soap/envelope/" : "http://www.w3.org/2003/05/soap-envelope";
            var prefix = ns == DeviceNs ? "tds" : "trt"; // ONVIF-standard namespace prefix
            // Reassigning body is harmless on later attempts because the prefix depends only on ns
            // and stays the same.
            body = body.Replace("v:", prefix + ":", StringComparison.Ordinal);
            // The security header is rebuilt for each attempt, so every retry carries a fresh
            // nonce and Created time.
            var xml = $@"<?xml version=""1.0"" encoding=""UTF-8""?><s:Envelope xmlns:s=""{env}"" xmlns:{prefix}=""{ns}"" xmlns:tt=""http://www.onvif.org/ver10/schema"">{(authenticate ? SecurityHeader() : "")}<s:Body><{prefix}:{operation}>{body}</{prefix}:{operation}></s:Body></s:Envelope>";
            var bytes = Encoding.UTF8.GetBytes(xml);
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Version = HttpVersion.Version11, Content = new ByteArrayContent(bytes) };
            try
            {
                // Do not reuse an idle connection (and its old authentication state) between camera-supplied URLs.
                request.Headers.ConnectionClose = true;
                request.Headers.ExpectContinue = false;
                request.Content.Headers.ContentLength = bytes.Length;
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(soap11 ? "text/xml" : "application/soap+xml") { CharSet = "utf-8" };
                if (format == 1) request.Content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("action", $"\"{ns}/{operation}\""));
                if (format == 2) request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{ns}/{operation}\"");
                try
                {
                    using var response = await http.SendAsync(request, cancellation);
                    var text = await response.Content.ReadAsStringAsync();
                    XDocument? document = null;
                    // Unparsable text leaves document null; the status checks below still report
                    // HTTP errors first.
                    try { if (!string.IsNullOrWhiteSpace(text)) document = SafeXml.Parse(text); } catch (XmlException) { }
                    var fault = document?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
                    // Collects SOAP 1.2 Code and Subcode Value texts and the SOAP 1.1 faultcode,
                    // keeping only the part after the last colon; for example "ter:NotAuthorized"
                    // becomes "NotAuthorized".
                    var faults = fault?.Descendants().Where(e => e.Name.LocalName is "Value" or "faultcode").Select(e => e.Value.Split(':').Last().Trim()).ToArray() ?? [];
                    var authFault = faults.Any(c => c is "NotAuthorized" or "FailedAuthentication" or "InvalidSecurity");
                    var formatFault = faults.Any(c => c is "VersionMismatch" or "ActionNotSupported" or "ActionMismatch");
                    // The next format is tried only on a 400, a 415 or a format fault, never on an
                    // authentication fault. On the last format this falls through to the error
                    // checks below.
                    if (!authFault && i + 1 < formats.Length && (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.UnsupportedMediaType || formatFault)) continue;
                    if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden || authFault) throw new OnvifRequestException(operation, url, $"HTTP {(int)response.StatusCode}; authentication was rejected. Use the username/password configured in the IPCam's ONVIF settings (which may differ from its app/account login).", response.StatusCode);
                    if (!response.IsSuccessStatusCode) throw new OnvifRequestException(operation, url, $"HTTP {(int)response.StatusCode}. The camera rejected the request.", response.StatusCode);
                    if (fault is not null) throw new OnvifRequestException(operation, url, "The camera returned a SOAP fault. Check its ONVIF configuration and clock.", response.StatusCode);
                    if (document is null) throw new OnvifRequestException(operation, url, "The camera returned an empty or invalid XML response.", response.StatusCode);
                    // Remembered only after full success, so a later call to this URL tries this
                    // format first.
                    requestFormats[url] = format;
                    return document;
                }
                catch (OnvifRequestException) { throw; }
                catch (HttpRequestException ex)
                {
                    // Mono reports the transport failure as the inner exception.
                    var detail = ex.InnerException switch
                    {
                        SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain } => "The camera address could not be resolved.",
                        SocketException => "Could not connect to the camera's ONVIF port. Check that ONVIF is enabled and the advertised IP/port is reachable.",
                        System.Security.Authentication.AuthenticationException => "The HTTPS connection failed. Check the camera certificate and service address.",
                        IOException => "The camera closed the connection or returned an invalid HTTP response.",
                        _ => $"HTTP transport failed ({ex.InnerException?.GetType().Name ?? ex.Message}). Check the ONVIF service address and network connection."
                    };
                    throw new OnvifRequestException(operation, url, detail);
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    // Reached only when the caller did not cancel, meaning the HttpClient timeout
                    // fired; a caller cancellation propagates unchanged.
                    throw new OnvifRequestException(operation, url, "Timed out waiting for the camera's ONVIF response.");
                }
            }
            finally { request.Dispose(); }
        }
        throw new OnvifRequestException(operation, url, "No compatible SOAP request format was accepted.");
    }
    private string SecurityHeader()
    {
        // With an empty username no WS-Security header is sent, leaving only HTTP-level
        // authentication.
        if (username.Length == 0) return "";
        var nonce = new byte[20];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
        // Created is expressed in camera time by adding the clock offset, so the camera's
        // freshness check compares against its own clock.
        var created = (DateTimeOffset.UtcNow + clockOffset).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        // PasswordDigest is Base64(SHA-1(nonce bytes + UTF-8 of Created + password)), as the
        // WS-Security UsernameToken profile defines it.
        var digest = Convert.ToBase64String(SHA1.Create().ComputeHash(nonce.Concat(Encoding.UTF8.GetBytes(created + password)).ToArray()));
        return $@"<s:Header><wsse:Security s:mustUnderstand=""1"" xmlns:wsse=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"" xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd"">
<wsse:UsernameToken><wsse:Username>{Escape(username)}</wsse:Username><wsse:Password Type=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest"">{digest}</wsse:Password><wsse:Nonce EncodingType=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary"">{Convert.ToBase64String(nonce)}</wsse:Nonce><wsu:Created>{created}</wsu:Created></wsse:UsernameToken>
</wsse:Security></s:Header>";
    }
    /// <summary>
    /// Matches by local name only, ignoring namespaces, and returns the first match anywhere below
    /// the container, trimmed, or "" when none exists.
    /// </summary>
    public static string Value(XContainer xml, string name) => xml.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
    /// <summary>
    /// Escapes XML special characters so that usernames and tokens can be inserted as element text.
    /// </summary>
    private static string Escape(string text) => System.Security.SecurityElement.Escape(text) ?? "";
    public static void ValidateServiceUrl(string url)
    {
        // ONVIF service addresses are http/https by definition. Do not allow the camera to point a device
        // or media endpoint at rtsp:, file:, or an address with embedded credentials.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0) throw new ArgumentException("Enter an HTTP or HTTPS ONVIF service address without embedded credentials.");
    }
    public static string RepairHost(string url, string cameraHost)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return url;
        return (uri.Host is "0.0.0.0" or "::" or "[::]" or "localhost" || (IPAddress.TryParse(uri.Host, out var ip) && IPAddress.IsLoopback(ip))) ? new UriBuilder(uri) { Host = cameraHost }.Uri.AbsoluteUri : url;
    }
    public static string AuthenticatedStreamUrl(string url, string username, string password)
    {
        // The authority keeps the host and port but drops any existing user info, which is
        // replaced below.
        var uri = new Uri(url); var authority = uri.GetComponents(UriComponents.HostAndPort, UriFormat.UriEscaped);
        // An empty username returns the URL untouched and ignores the password. Both values are
        // percent-escaped so that a ':' or '@' in them cannot split the authority.
        return username.Length == 0 ? url : $"{uri.Scheme}://{Uri.EscapeDataString(username)}:{Uri.EscapeDataString(password)}@{authority}{uri.PathAndQuery}";
    }
    public void Dispose() => http.Dispose();
}

/// <summary>
/// An IOException subtype carrying only a message.
/// </summary>
public sealed class RecordingException(string message) : IOException(message);
public sealed class OnvifRequestException(string operation, string url, string detail, HttpStatusCode? status = null) : HttpRequestException($"{operation} at {SafeEndpoint(url)}: {detail}")
{
    /// <summary>
    /// Null for transport failures and timeouts, where no HTTP response arrived.
    /// </summary>
    public HttpStatusCode? StatusCode { get; } = status;
    private static string SafeEndpoint(string url) => new UriBuilder(new Uri(url)) { UserName = "", Password = "", Query = "", Fragment = "" }.Uri.GetLeftPart(UriPartial.Path);
}
