/*
 * Sends one WS-Discovery Probe for NetworkVideoTransmitter devices. It goes either to a single
 * configured endpoint, or to the multicast group from each IPv4 address of every up,
 * multicast-capable, non-loopback interface. It then listens on all the sockets it used until the
 * listen time runs out or the caller cancels. Each reply is parsed into devices, which are
 * deduplicated by UUID, reported through progress as they arrive and returned as one list. The
 * sockets live only for one call, so scans share no state.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using SelriNo.Core;

namespace SelriNo.Infrastructure;

/// <summary>
/// Finds ONVIF cameras with a WS-Discovery Probe. SELRINO_DISCOVERY_ENDPOINT (host:port), when set,
/// receives the one probe instead of the multicast group.
/// </summary>
public sealed class DiscoveryService
{
    /// <summary>
    /// The standard WS-Discovery multicast address and port that devices listen on.
    /// </summary>
    private static readonly IPEndPoint MulticastGroup = new(IPAddress.Parse("239.255.255.250"), 3702);
    /// <summary>
    /// Replies arriving after this window are not read; a caller's cancellation ends the wait
    /// sooner.
    /// </summary>
    private static readonly TimeSpan ListenTime = TimeSpan.FromSeconds(3);

    /// <summary>
    /// After the listen window it returns what was found, empty if no socket could send. If the
    /// caller cancels, it throws OperationCanceledException instead of returning a partial list.
    /// </summary>
    public async Task<IReadOnlyList<DiscoveredDevice>> ScanAsync(IProgress<DiscoveredDevice> progress, CancellationToken cancellation)
    {
        // A fresh MessageID per scan; the Types element asks only for video transmitters.
        var probe = Encoding.UTF8.GetBytes($@"<?xml version=""1.0"" encoding=""UTF-8""?><s:Envelope xmlns:s=""http://www.w3.org/2003/05/soap-envelope"" xmlns:a=""http://schemas.xmlsoap.org/ws/2004/08/addressing"" xmlns:d=""http://schemas.xmlsoap.org/ws/2005/04/discovery"" xmlns:dn=""http://www.onvif.org/ver10/network/wsdl""><s:Header><a:MessageID>uuid:{Guid.NewGuid()}</a:MessageID><a:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</a:To><a:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</a:Action></s:Header><s:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></s:Body></s:Envelope>");
        var found = new List<DiscoveredDevice>();
        var clients = new List<UdpClient>();
        try
        {
            // Expected as host:port. A value with no colon, a bad address or a bad port throws out
            // of ScanAsync before anything is sent.
            var endpoint = Environment.GetEnvironmentVariable("SELRINO_DISCOVERY_ENDPOINT");
            if (!string.IsNullOrWhiteSpace(endpoint))
            {
                var separator = endpoint!.LastIndexOf(':');
                var target = new IPEndPoint(IPAddress.Parse(endpoint.Substring(0, separator)), int.Parse(endpoint.Substring(separator + 1)));
                // The socket has no explicit bind; the send binds it to a free port, and replies
                // to that port arrive on this socket.
                var client = new UdpClient(target.AddressFamily);
                clients.Add(client);
                await client.SendAsync(probe, probe.Length, target);
            }
            else
            {
                foreach (var address in NetworkInterface.GetAllNetworkInterfaces()
                             .Where(n => n.OperationalStatus == OperationalStatus.Up && n.SupportsMulticast && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                             .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork))
                {
                    // Binding to the interface's address with port 0 ties each socket, and so each
                    // reply, to one interface.
                    var client = new UdpClient(new IPEndPoint(address, 0));
                    clients.Add(client);
                    try
                    {
                        // Selects the outgoing interface for the multicast send; an interface
                        // where this or the send fails is dropped and disposed, and the scan goes
                        // on with the rest.
                        client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                        await client.SendAsync(probe, probe.Length, MulticastGroup);
                    }
                    catch (SocketException) { clients.Remove(client); client.Dispose(); }
                }
            }
            // Linked so that listening ends at whichever comes first, the listen time or the
            // caller's cancellation.
            using var listening = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            listening.CancelAfter(ListenTime);
            // Never completes by itself; it only turns canceled when the listening token fires,
            // which makes it the stop signal in Task.WhenAny.
            var stop = Task.Delay(Timeout.Infinite, listening.Token);
            // One pending receive per socket, keyed by its task so a finished receive leads back
            // to its socket.
            var receives = clients.ToDictionary(client => client.ReceiveAsync(), client => client);
            while (receives.Count > 0)
            {
                // Append<Task> is needed because the keys are typed Task<UdpReceiveResult>; this
                // waits for the first reply or the stop signal.
                var done = await Task.WhenAny(receives.Keys.Append<Task>(stop));
                if (done == stop) break;
                var received = (Task<UdpReceiveResult>)done;
                var client = receives[received];
                receives.Remove(received);
                // A refused or broken socket stops listening on that interface only.
                if (received.Status != TaskStatus.RanToCompletion) continue;
                // The next receive is armed before parsing, so the socket keeps listening while
                // this reply is handled.
                receives.Add(client.ReceiveAsync(), client);
                foreach (var device in Parse(received.Result.Buffer))
                {
                    // Compared by UUID with ordinal equality, so a camera answering on two
                    // interfaces is reported once; devices with the same empty UUID also collapse
                    // into one.
                    if (found.Any(d => d.Uuid == device.Uuid)) continue;
                    found.Add(device);
                    progress.Report(device);
                }
            }
            // Reached both on timeout and on cancellation; only the latter throws here.
            cancellation.ThrowIfCancellationRequested();
            return found;
        }
        finally
        {
            // Runs on return, cancellation and exceptions alike, closing every socket still in the
            // list.
            foreach (var client in clients) client.Dispose();
        }
    }

    /// <summary>The devices of one ProbeMatches reply; a reply that is not XML gives none.</summary>
    private static IEnumerable<DiscoveredDevice> Parse(byte[] reply)
    {
        // Parsed before the loop because yield return may not sit inside a try that has a catch;
        // malformed XML ends the sequence with no devices.
        System.Xml.Linq.XDocument document;
        try { document = SafeXml.Parse(Encoding.UTF8.GetString(reply)); }
        catch (System.Xml.XmlException) { yield break; }
        // Matched by local name, so the namespace prefix the device uses does not matter.
        foreach (var match in document.Descendants().Where(e => e.Name.LocalName == "ProbeMatch"))
        {
            // XAddrs may hold several whitespace-separated addresses; the first absolute http or
            // https one is taken, and a match without one is skipped.
            var serviceUrl = OnvifClient.Value(match, "XAddrs").Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(x => Uri.TryCreate(x, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https");
            if (serviceUrl is null) continue;
            var scopes = OnvifClient.Value(match, "Scopes").Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            string Scope(string kind) => Uri.UnescapeDataString(scopes.FirstOrDefault(s => s.StartsWith("onvif://www.onvif.org/" + kind + "/", StringComparison.OrdinalIgnoreCase))?
                .Substring(kind.Length + 23) ?? "");
            // Builds each device from the endpoint Address, the chosen service URL and its host,
            // and the name and hardware scopes.
            yield return new DiscoveredDevice(OnvifClient.Value(match, "Address"), serviceUrl, new Uri(serviceUrl).Host, Scope("name"), Scope("hardware"));
        }
    }
}
