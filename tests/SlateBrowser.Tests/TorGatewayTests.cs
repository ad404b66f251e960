using System.Net;
using System.Net.Sockets;
using System.Text;
using SlateBrowser.Tor;
using Xunit;

namespace SlateBrowser.Tests;

public sealed class TorGatewayTests : IDisposable
{
    const string Onion = "pg6mmjiyjmcrsslvykfwnntlaru7p5svn6y2ymmju6nubxndf4pscryd";
    readonly TorGateway gateway = new();
    readonly FakeSocks socks = new();

    public TorGatewayTests() => gateway.SocksPort = socks.Port;

    public void Dispose() { gateway.Dispose(); socks.Dispose(); }

    string Auth(string password) => "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("slate:" + password)) + "\r\n";

    async Task<(string Head, NetworkStream Stream)> SendAsync(string request)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, gateway.Port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        return (await ReadHeadAsync(stream), stream);
    }

    static async Task<string> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one).AsTask().WaitAsync(TimeSpan.FromSeconds(5)) == 1)
            head.Append((char)one[0]);
        return head.ToString();
    }

    [Fact]
    public async Task RefusesEveryRequestBeforeTorIsReady()
    {
        var (head, _) = await SendAsync("CONNECT example.com:443 HTTP/1.1\r\n" + Auth(gateway.ProxyPassword) + "\r\n");
        Assert.StartsWith("HTTP/1.1 502", head);
        Assert.Empty(socks.Requests);
    }

    [Theory]
    [InlineData("")]
    [InlineData("wrong")]
    public async Task AsksForTheProxyPassword(string password)
    {
        gateway.Ready = true;
        var (head, _) = await SendAsync("CONNECT example.com:443 HTTP/1.1\r\n" + (password.Length > 0 ? Auth(password) : "") + "\r\n");
        Assert.StartsWith("HTTP/1.1 407", head);
        Assert.Contains("Proxy-Authenticate: Basic realm=\"SlateTor\"", head);
        Assert.Empty(socks.Requests);
    }

    [Theory]
    [InlineData("CONNECT localhost:443 HTTP/1.1")]
    [InlineData("CONNECT 127.0.0.1:443 HTTP/1.1")]
    [InlineData("CONNECT [::1]:443 HTTP/1.1")]
    [InlineData("GET http://2130706433/ HTTP/1.1")]
    [InlineData("GET http://printer.local/ HTTP/1.1")]
    public async Task RefusesHostsTorModeDoesNotAllow(string line)
    {
        gateway.Ready = true;
        var (head, _) = await SendAsync(line + "\r\n" + Auth(gateway.ProxyPassword) + "\r\n");
        Assert.StartsWith("HTTP/1.1 403", head);
        Assert.Empty(socks.Requests);
    }

    [Fact]
    public async Task CarriesConnectThroughSocksWithIsolationThatRotates()
    {
        gateway.Ready = true;
        async Task<FakeSocks.Request> ConnectAsync()
        {
            var (head, stream) = await SendAsync("CONNECT example.com:443 HTTP/1.1\r\n" + Auth(gateway.ProxyPassword) + "\r\n");
            Assert.StartsWith("HTTP/1.1 200", head);
            await stream.WriteAsync("ping"u8.ToArray());
            var echo = new byte[4];
            await stream.ReadExactlyAsync(echo).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("ping"u8.ToArray(), echo);
            return socks.Requests.Last();
        }
        var first = await ConnectAsync();
        var second = await ConnectAsync();
        gateway.Rotate();
        var rotated = await ConnectAsync();

        Assert.Equal(("example.com", 443), (first.Host, first.Port));
        Assert.Equal(first.Credentials, second.Credentials);
        Assert.NotEqual(first.Credentials, rotated.Credentials);
    }

    [Fact]
    public async Task AnswersBadGatewayWhenTorRefusesTheConnection()
    {
        gateway.Ready = true;
        var (head, _) = await SendAsync("CONNECT unreachable.example:443 HTTP/1.1\r\n" + Auth(gateway.ProxyPassword) + "\r\n");
        Assert.StartsWith("HTTP/1.1 502", head);
    }

    [Fact]
    public async Task ForwardsPlainRequestsInOriginFormWithoutProxyHeaders()
    {
        gateway.Ready = true;
        // The fake SOCKS server echoes what reached it.
        var (forwarded, _) = await SendAsync("GET http://example.com:8080/a?b=1 HTTP/1.1\r\nHost: example.com:8080\r\n" + Auth(gateway.ProxyPassword) +
            "Proxy-Connection: keep-alive\r\n\r\n");
        Assert.Equal("GET /a?b=1 HTTP/1.1\r\nHost: example.com:8080\r\nConnection: close\r\n\r\n", forwarded);
        Assert.Equal(("example.com", 8080), (socks.Requests.Single().Host, socks.Requests.Single().Port));
    }

    [Theory]
    [InlineData("example.com", true)]
    [InlineData("Check.TorProject.org", true)]
    [InlineData("xn--bcher-kva.example", true)]
    [InlineData(Onion + ".onion", true)]
    [InlineData("www." + Onion + ".onion", true)]
    [InlineData("expyuzz4wqqyqhjn.onion", false)]
    [InlineData("a" + Onion + ".onion", false)]
    [InlineData("pg6mmjiyjmcrsslvykfwnntlaru7p5svn6y2ymmju6nubxndf4pscry1.onion", false)]
    [InlineData("localhost", false)]
    [InlineData("app.localhost", false)]
    [InlineData("printer.local", false)]
    [InlineData("db.internal", false)]
    [InlineData("nas.lan", false)]
    [InlineData("router.home.arpa", false)]
    [InlineData("fileserver", false)]
    [InlineData("127.0.0.1", false)]
    [InlineData("::1", false)]
    [InlineData("[::1]", false)]
    [InlineData("2130706433", false)]
    [InlineData("0x7f.1", false)]
    [InlineData("example.com.", false)]
    [InlineData("-bad.example", false)]
    [InlineData("bücher.de", false)]
    [InlineData("relay.exit", false)]
    [InlineData("", false)]
    public void AllowsOnlyPublicAndV3OnionHosts(string host, bool allowed) => Assert.Equal(allowed, TorGateway.IsAllowedHost(host));

    [Theory]
    [InlineData("https://example.com/path", true)]
    [InlineData("http://" + Onion + ".onion/", true)]
    [InlineData("about:blank", true)]
    [InlineData("about:config", false)]
    [InlineData("blob:https://example.com/6f1c", true)]
    [InlineData("blob:http://localhost/6f1c", false)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("ftp://example.com/", false)]
    [InlineData("https://user:secret@example.com/", false)]
    [InlineData("http://0x7f000001/", false)]
    [InlineData("http://[::1]:8080/", false)]
    [InlineData("javascript:alert(1)", false)]
    public void PagesOpenOnlyAllowedAddresses(string url, bool allowed) => Assert.Equal(allowed, TorPage.AllowedUrl(url));

    /// A SOCKS5 server that records each request and then echoes the tunnel.
    sealed class FakeSocks : IDisposable
    {
        public sealed record Request(string Credentials, string Host, int Port);
        readonly TcpListener listener = new(IPAddress.Loopback, 0);
        public List<Request> Requests { get; } = [];
        public int Port { get; }

        public FakeSocks()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        async Task AcceptAsync()
        {
            try { while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync()); }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        async Task ServeAsync(TcpClient client)
        {
            using var _ = client;
            var stream = client.GetStream();
            async Task<byte[]> Read(int count) { var data = new byte[count]; await stream.ReadExactlyAsync(data); return data; }
            var greeting = await Read(2);
            if (!(await Read(greeting[1])).Contains((byte)2)) return;
            await stream.WriteAsync(new byte[] { 5, 2 });
            var user = Encoding.ASCII.GetString(await Read((await Read(2))[1]));
            var password = Encoding.ASCII.GetString(await Read((await Read(1))[0]));
            await stream.WriteAsync(new byte[] { 1, 0 });
            var head = await Read(4);
            if (head[3] != 3) return;
            var host = Encoding.ASCII.GetString(await Read((await Read(1))[0]));
            var port = await Read(2);
            lock (Requests) Requests.Add(new(user + ":" + password, host, port[0] << 8 | port[1]));
            var refused = host == "unreachable.example";
            await stream.WriteAsync(new byte[] { 5, (byte)(refused ? 4 : 0), 0, 1, 0, 0, 0, 0, 0, 0 });
            if (!refused) await stream.CopyToAsync(stream);
        }

        public void Dispose() => listener.Stop();
    }
}
