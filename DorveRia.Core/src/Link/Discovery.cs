/*
 * Finds computers that answer the query by sending one query datagram from a single UDP socket to
 * a list of addresses, then collecting replies until a timeout. SearchAsync sends to the list from
 * Targets plus the caller's endpoints and counts the sends and refusals. It then listens for
 * listenMs, parses each reply with Wire.ParseAnswer and keeps one FoundCar per id. Targets builds
 * its list from the broadcast addresses, the subnets' first addresses and the gateways of the live
 * IPv4 interfaces, then adds the entries in DORVERIA_TARGETS. ParseAddresses and ParseAddress
 * turn those entries into IPv4 endpoints.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DorveRia.Core.Protocol;

namespace DorveRia.Core.Link;

public static class Discovery
{
    /// <summary>
    /// Read by Targets on every call and parsed with ParseAddresses, so a change takes effect at
    /// the next search.
    /// </summary>
    public const string ExtraTargetsVariable = "DORVERIA_TARGETS";

    /// <summary>
    /// The port only applies to the computed targets; endpoints in also keep their own ports. The
    /// result carries the cars found, how many sends succeeded, how many threw, and the text of the
    /// last error.
    /// </summary>
    public static async Task<SearchResult> SearchAsync(IEnumerable<IPEndPoint> also, int listenMs,
        Action<string> log, CancellationToken cancel, int port = Wire.UdpPort)
    {
        // Keyed by FoundCar.Id with ordinal comparison, so ids that differ only in case are kept
        // as separate cars.
        var cars = new Dictionary<string, FoundCar>(StringComparer.Ordinal);
        var sent = 0;
        var refused = 0;
        string? lastError = null;

        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        {
            EnableBroadcast = true
        };
        // Port 0 takes an ephemeral port; the same socket sends and receives, so replies addressed
        // to that port reach the loop below.
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        var query = Wire.QueryPacket();

        // Distinct compares address and port, so an endpoint in also that repeats a computed
        // target is queried only once.
        var targets = Targets(port).Concat(also).Distinct().ToList();
        foreach (var target in targets)
        {
            // A send that throws a SocketException is counted as refused and the loop goes on to
            // the next target; only the last such error is kept.
            try
            {
                await socket.SendToAsync(query, SocketFlags.None, target, cancel).ConfigureAwait(false);
                sent++;
            }
            catch (SocketException error)
            {
                refused++;
                lastError = $"{target}: {error.SocketErrorCode}";
            }
        }

        // One buffer is reused for every reply; ParseAnswer sees only the bytes received this
        // time.
        var buffer = new byte[600];
        // Linked so that either the caller's token or the listenMs timer ends the receive loop.
        using var listening = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        listening.CancelAfter(listenMs);
        // When the timer ends the wait, the cancellation is swallowed below and the result is
        // returned. When the caller cancels, the filter does not match and
        // OperationCanceledException leaves SearchAsync.
        try
        {
            while (!listening.IsCancellationRequested)
            {
                SocketReceiveFromResult received;
                try
                {
                    received = await socket.ReceiveFromAsync(buffer, SocketFlags.None,
                        new IPEndPoint(IPAddress.Any, 0), listening.Token).ConfigureAwait(false);
                }
                // An address that answered "unreachable" (Windows reports it on the next receive)
                // loses only itself; the loop goes on to the other replies.
                catch (SocketException error) when (error.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                if (received.RemoteEndPoint is not IPEndPoint source)
                    continue;

                // A null result means the datagram is not an answer, and it is skipped.
                var answer = Wire.ParseAnswer(buffer.AsSpan(0, received.ReceivedBytes));
                if (answer == null)
                    continue;

                // The answer's port becomes the port of the car's endpoint, with the sender's
                // address. An empty id falls back to the sender address, and a blank name falls
                // back to "DorveRia".
                var (carPort, name, id) = answer.Value;
                var found = new FoundCar(
                    string.IsNullOrEmpty(id) ? source.Address.ToString() : id,
                    string.IsNullOrWhiteSpace(name) ? "DorveRia" : name,
                    new IPEndPoint(source.Address, carPort));

                // The same car can answer through two routes; a loopback answer is replaced by
                // another one and the car is not listed twice.
                if (!cars.ContainsKey(found.Id) || IPAddress.IsLoopback(cars[found.Id].Address.Address))
                    cars[found.Id] = found;
            }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // our own clock ended this
        }
        catch (SocketException error)
        {
            // A socket error while receiving ends the listening; the cars gathered so far are
            // still returned, with this as lastError.
            lastError = $"receive: {error.SocketErrorCode}";
        }

        return new SearchResult(cars.Values.ToList(), sent, refused, lastError);
    }

    /// <summary>Where to knock: the broadcast, every LAN’s broadcast and first address, the gateways, then extra targets from the environment.</summary>
    public static List<IPEndPoint> Targets(int port = Wire.UdpPort)
    {
        var found = new List<IPAddress> { IPAddress.Broadcast };
        try
        {
            foreach (var net in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are down or loopback add nothing.
                if (net.OperationalStatus != OperationalStatus.Up
                    || net.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                IPInterfaceProperties properties;
                // An interface whose properties cannot be read is skipped and does not stop the
                // others.
                try { properties = net.GetIPProperties(); } catch { continue; }

                foreach (var unicast in properties.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork
                        || IPAddress.IsLoopback(unicast.Address))
                        continue;
                    // Without a usable mask no broadcast can be derived, so the address is
                    // skipped.
                    var mask = unicast.IPv4Mask;
                    if (mask == null || mask.Equals(IPAddress.Any))
                        continue;

                    var host = unicast.Address.GetAddressBytes();
                    var maskBytes = mask.GetAddressBytes();
                    var broadcast = new byte[4];
                    var subnet = new byte[4];
                    for (var i = 0; i < 4; i++)
                    {
                        broadcast[i] = (byte)(host[i] | ~maskBytes[i]);
                        subnet[i] = (byte)(host[i] & maskBytes[i]);
                    }

                    found.Add(new IPAddress(broadcast));
                    // The first address of the subnet is asked directly, unless it is our own.
                    subnet[3] |= 1;
                    if (!subnet.SequenceEqual(host))
                        found.Add(new IPAddress(subnet));
                }

                // The gateways are asked as well.
                try
                {
                    // Only non-zero IPv4 gateways are kept; an error while reading them is ignored
                    // for that interface.
                    foreach (var gateway in properties.GatewayAddresses)
                    {
                        if (gateway.Address.AddressFamily == AddressFamily.InterNetwork
                            && !gateway.Address.Equals(IPAddress.Any))
                            found.Add(gateway.Address);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
            // Enumerating interfaces can fail inside sandboxes.
        }

        // Addresses are deduplicated before the port is attached; the entries from the environment
        // are appended after the computed ones.
        var list = found.Distinct().Select(address => new IPEndPoint(address, port)).ToList();
        list.AddRange(ParseAddresses(Environment.GetEnvironmentVariable(ExtraTargetsVariable), port));
        // This second Distinct drops environment entries that repeat a computed endpoint.
        return list.Distinct().ToList();
    }

    /// <summary>Comma, semicolon or space separated "ip" / "ip:port" entries.</summary>
    public static List<IPEndPoint> ParseAddresses(string? text, int defaultPort)
    {
        var result = new List<IPEndPoint>();
        if (string.IsNullOrWhiteSpace(text))
            return result;
        foreach (var part in text.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var address = ParseAddress(part, defaultPort);
            if (address != null)
                result.Add(address);
        }
        return result;
    }

    /// <summary>
    /// Accepts IPv4 only; IPv6 text or anything unparsable gives null.
    /// </summary>
    public static IPEndPoint? ParseAddress(string text, int defaultPort)
    {
        text = text.Trim();
        if (IPEndPoint.TryParse(text, out var endpoint) && endpoint.AddressFamily == AddressFamily.InterNetwork)
        {
            if (endpoint.Port == 0)
                endpoint.Port = defaultPort;
            return endpoint;
        }
        return null;
    }
}
