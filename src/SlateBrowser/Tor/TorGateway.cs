/*
 * Runs an HTTP proxy on a loopback port picked by the system. Each accepted connection is read up
 * to the end of its headers and must carry Basic credentials for ProxyPassword. It is refused
 * while Ready is false, and its target must pass IsAllowedHost. Allowed targets are reached
 * through Tor's SOCKS5 port at SocksPort, with the host name sent for Tor to resolve. CONNECT
 * becomes a raw tunnel, while plain http requests are rewritten to origin form. SOCKS credentials
 * come from isolation, which Rotate replaces. Dispose cancels stop, which ends the accept loop and
 * closes open connections through their token registrations.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SlateBrowser.Tor;

/// The only way out of Tor pages: a loopback HTTP proxy that hands allowed hosts
/// to Tor's SOCKS port by name, and refuses everything while Tor is not ready.
public sealed partial class TorGateway : IDisposable
{
    /// <summary>
    /// Headers that fill this buffer with no blank line get 431. Bytes read past the header end
    /// stay in the same buffer.
    /// </summary>
    const int HeaderLimit = 16 * 1024;
    /// <summary>
    /// Port 0 lets the system choose, and the constructor reads the chosen port back after Start.
    /// </summary>
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Volatile because Rotate may replace it while connections read it in SocksConnectAsync. The
    /// value is 32 lowercase hex characters.
    /// </summary>
    volatile string isolation = Secret();

    public bool Ready { get; set; }
    public int SocksPort { get; set; }
    public int Port { get; }
    public string ProxyPassword { get; } = Secret();

    public TorGateway()
    {
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    static string Secret() => RandomNumberGenerator.GetHexString(32, true);

    /// New SOCKS credentials, so Tor (IsolateSOCKSAuth) builds new circuits for later connections.
    public void Rotate() => isolation = Secret();

    [GeneratedRegex("^(?!-)[a-zA-Z0-9-]{1,63}(?<!-)$")]
    private static partial Regex Label();

    [GeneratedRegex("^[a-z2-7]{56}$")]
    private static partial Regex Onion();

    static readonly string[] LocalNames = ["localhost", "local", "localdomain", "internal", "intranet", "lan", "home", "corp",
        "private", "arpa", "test", "invalid", "exit", "noconnect"];

    /// Public DNS names and v3 onion names only: no IP literals, local or single-label names.
    public static bool IsAllowedHost(string host)
    {
        var labels = host.Split('.');
        // Each label must be 1 to 63 letters, digits or hyphens, not starting or ending with a
        // hyphen. At least two labels are needed, so "localhost", "a..b" (an empty label) and
        // names over 253 characters are refused.
        if (host.Length > 253 || labels.Length < 2 || !labels.All(Label().IsMatch)) return false;
        var top = labels[^1].ToLowerInvariant();
        // Only the label before "onion" is checked against the 56-character v3 form. Any valid
        // labels in front of it are allowed.
        if (top == "onion") return Onion().IsMatch(labels[^2].ToLowerInvariant());
        // A top label of letters (or an IDN one) also rules out every IP literal and numeric address form.
        return (top.All(char.IsAsciiLetter) || top.StartsWith("xn--")) && !LocalNames.Contains(top);
    }

    /// <summary>
    /// Each connection is served without being awaited, so one slow client does not hold up the
    /// others. The loop ends only when stop is cancelled or the listener is stopped.
    /// </summary>
    async Task AcceptAsync()
    {
        try
        {
            while (true) _ = ServeAsync(await listener.AcceptSocketAsync(stop.Token));
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }

    async Task ServeAsync(Socket socket)
    {
        using var client = new NetworkStream(socket, true);
        Socket? remote = null;
        // Dispose can cancel in the middle of a copy, and this tears down both sockets. The lambda
        // captures remote itself, so it also sees the socket assigned later.
        using var closing = stop.Token.Register(() => { client.Dispose(); remote?.Dispose(); });
        try
        {
            var buffer = new byte[HeaderLimit];
            int length = 0, end;
            // Reads until CRLF CRLF appears. Any bytes after it, such as a TLS hello sent early or
            // a request body, are forwarded once the target is connected.
            while ((end = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8)) < 0)
            {
                if (length == buffer.Length) { await ReplyAsync(client, "431 Request Header Fields Too Large"); return; }
                var read = await client.ReadAsync(buffer.AsMemory(length), stop.Token);
                if (read == 0) return;
                length += read;
            }
            // Latin1 maps every byte to one char, so no header byte is lost or rejected.
            var lines = Encoding.Latin1.GetString(buffer, 0, end).Split("\r\n");
            var request = lines[0].Split(' ');
            if (request.Length != 3) { await ReplyAsync(client, "400 Bad Request"); return; }
            var headers = lines.Skip(1).Select(l => l.Split(':', 2)).Where(h => h.Length == 2).ToArray();
            var credentials = headers.FirstOrDefault(h => h[0].Trim().Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase))?[1].Trim();
            // The expected value is "Basic " followed by the base64 of "slate:" plus the password.
            // A missing header gives null and gets 407.
            if (credentials != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("slate:" + ProxyPassword)))
            {
                await ReplyAsync(client, "407 Proxy Authentication Required", "Proxy-Authenticate: Basic realm=\"SlateTor\"\r\n");
                return;
            }
            if (!Ready) { await ReplyAsync(client, "502 Tor Not Connected"); return; }

            string host; int port; Uri? uri = null;
            var connect = request[0] == "CONNECT";
            if (connect)
            {
                // The last colon splits host from port, so "example.com:443" gives host
                // example.com and port 443. Without a colon the host is empty, and the later host
                // check refuses it.
                var colon = request[1].LastIndexOf(':');
                host = colon > 0 ? request[1][..colon] : "";
                if (!int.TryParse(request[1][(colon + 1)..], out port)) port = 0;
            }
            else if (Uri.TryCreate(request[1], UriKind.Absolute, out uri) && uri.Scheme == "http" && uri.UserInfo.Length == 0)
                (host, port) = (uri.IdnHost, uri.Port);
            else { await ReplyAsync(client, "400 Bad Request"); return; }
            // Parse failures leave port 0, which is refused here. Only CONNECT or absolute http
            // addresses without user info get this far.
            if (port is < 1 or > 65535 || !IsAllowedHost(host)) { await ReplyAsync(client, "403 Forbidden By Tor Mode"); return; }

            // IPv4 is used because SocksConnectAsync connects to IPAddress.Loopback.
            remote = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            NetworkStream tor;
            try { tor = await SocksConnectAsync(remote, host, port); }
            catch (Exception ex) when (ex is IOException or SocketException) { remote.Dispose(); await ReplyAsync(client, "502 Tor Connection Failed"); return; }

            using var _ = tor;
            if (connect)
            {
                await client.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray(), stop.Token);
                // The bytes already read past the headers go out first, so nothing the client sent
                // early is dropped.
                await tor.WriteAsync(buffer.AsMemory(end + 4, length - end - 4), stop.Token);
            }
            else
            {
                // Origin-form request, without proxy headers, closed after one response.
                var forwarded = new StringBuilder($"{request[0]} {uri!.PathAndQuery} {request[2]}\r\n");
                // Proxy and hop-by-hop headers are removed, then a single Connection: close is
                // added.
                foreach (var line in lines.Skip(1))
                    if (line.Split(':', 2)[0].Trim().ToLowerInvariant() is not ("proxy-authorization" or "proxy-connection" or "connection" or "keep-alive"))
                        forwarded.Append(line).Append("\r\n");
                forwarded.Append("Connection: close\r\n\r\n");
                await tor.WriteAsync(Encoding.Latin1.GetBytes(forwarded.ToString()), stop.Token);
                await tor.WriteAsync(buffer.AsMemory(end + 4, length - end - 4), stop.Token);
            }
            // The relay ends when either direction finishes. Disposing tor and client then closes
            // the other side.
            await Task.WhenAny(client.CopyToAsync(tor, stop.Token), tor.CopyToAsync(client, stop.Token));
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Every reply is empty and closes the connection; callers return straight after, and the using
    /// declarations close the socket.
    /// </summary>
    static Task ReplyAsync(Stream client, string status, string headers = "") => client.WriteAsync(
        Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\n{headers}Content-Length: 0\r\nConnection: close\r\n\r\n")).AsTask();

    /// SOCKS5 with username/password authentication (RFC 1929); Tor resolves the name.
    async Task<NetworkStream> SocksConnectAsync(Socket remote, string host, int port)
    {
        // Greets with version 5, one method, user/password (2), and expects 5,2. Both username and
        // password are the isolation value (RFC 1929 version 1), and the answer must be 1,0. The
        // CONNECT request uses address type 3, a domain name; its one-byte length holds because
        // IsAllowedHost caps names at 253. The port is sent big-endian, so 443 goes as 0x01 0xBB.
        await remote.ConnectAsync(IPAddress.Loopback, SocksPort, stop.Token);
        var tor = new NetworkStream(remote, true);
        var user = Encoding.ASCII.GetBytes(isolation);
        var name = Encoding.ASCII.GetBytes(host);
        await tor.WriteAsync(new byte[] { 5, 1, 2 }, stop.Token);
        await ExpectAsync(tor, 5, 2);
        await tor.WriteAsync((byte[])[1, (byte)user.Length, .. user, (byte)user.Length, .. user], stop.Token);
        await ExpectAsync(tor, 1, 0);
        await tor.WriteAsync((byte[])[5, 1, 0, 3, (byte)name.Length, .. name, (byte)(port >> 8), (byte)port], stop.Token);
        // Version, status, reserved, address type and the address's first byte, then the rest of the bound address.
        var reply = new byte[5];
        await tor.ReadExactlyAsync(reply, stop.Token);
        if (reply[0] != 5 || reply[1] != 0) throw new IOException("Tor refused the connection.");
        // One address byte is already read: an IPv4 address has 3 left and an IPv6 address 15. For
        // a domain name, reply[4] is its length. Two port bytes follow in each case.
        var rest = reply[3] switch { 1 => 3, 4 => 15, 3 => reply[4], _ => throw new IOException("Invalid SOCKS reply.") };
        await tor.ReadExactlyAsync(new byte[rest + 2], stop.Token);
        return tor;
    }

    async Task ExpectAsync(Stream tor, byte version, byte status)
    {
        var reply = new byte[2];
        await tor.ReadExactlyAsync(reply, stop.Token);
        if (reply[0] != version || reply[1] != status) throw new IOException("Tor's SOCKS port refused the gateway.");
    }

    /// <summary>
    /// Cancelling first closes connections that are being served through their registrations before
    /// the listener stops.
    /// </summary>
    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
    }
}
