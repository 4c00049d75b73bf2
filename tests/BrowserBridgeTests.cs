/*
 * Tests the bridge end to end over real loopback sockets. Each test gets its own store in a fresh
 * temporary folder and a bridge on a free port, with Loopback's proxy and password as upstream.
 * Request writes a head with a UTF-8 Content-Length and returns only the status line, leaving the
 * socket open so a CONNECT can go on as a tunnel. The tests cover pairing by key, rejecting bad
 * lists, persisting through a reopened store, freeing the port on Dispose, and which CONNECTs are
 * tunneled, forbidden or failed upstream.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using WelteRel;
using Xunit;

public class BrowserBridgeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, store, port and
    /// bridge.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "welterel-" + Guid.NewGuid().ToString("N"));
    readonly BrowserSiteStore store;
    readonly BrowserBridge bridge;
    readonly int port = Loopback.FreePort();

    public BrowserBridgeTests()
    {
        store = new BrowserSiteStore(folder);
        bridge = new BrowserBridge(store, Loopback.Proxy, Loopback.Password, port);
    }

    public void Dispose()
    {
        bridge.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Sends one request head (and body) and returns the status line; the connection stays open
    /// for a tunnel.
    /// </summary>
    string Request(TcpClient client, string head, string body = "")
    {
        // The length counts UTF-8 bytes, matching what the bridge reads after the head.
        var bytes = Encoding.UTF8.GetBytes(head + "\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
        client.GetStream().Write(bytes, 0, bytes.Length);
        var reply = SpeedTest.Headers(client.GetStream(), client.GetStream().ReadByte());
        return reply[0];
    }

    /// <summary>
    /// The bridge answers one request per connection, so each Put opens its own.
    /// </summary>
    string Put(string key, string sites)
    {
        using (var client = new TcpClient("127.0.0.1", port))
            return Request(client, "PUT /sites HTTP/1.1\r\nHost: 127.0.0.1\r\nAuthorization: Bearer " + key, sites);
    }

    [Fact]
    public void PairedExtensionReplacesTheSiteList()
    {
        // " LocalHost " and "localhost" collapse into one trimmed, lowercased entry, and the
        // first-seen order is kept.
        Assert.Equal("HTTP/1.1 204 No Content", Put(store.Key, "[\" LocalHost \", \"localhost\", \"example.org\"]"));
        Assert.Equal(new[] { "localhost", "example.org" }, store.Domains);

        // One bad entry (an IP address or a URL) rejects the whole list; the earlier list
        // survives, as the reopened store shows.
        Assert.Equal("HTTP/1.1 400 Bad Request", Put(store.Key, "[\"example.net\", \"127.0.0.1\", \"https://example.net/\"]"));
        Assert.Equal("HTTP/1.1 401 Unauthorized", Put("wrong", "[\"example.net\"]"));
        // A second store on the same folder reads back the same key and domains, so both were
        // saved, and the failed PUTs changed neither.
        var reopened = new BrowserSiteStore(folder);
        Assert.Equal(store.Key, reopened.Key);
        Assert.Equal(new[] { "localhost", "example.org" }, reopened.Domains);
    }

    /// <summary>
    /// The window's elevated copy opens the bridge again as soon as the window closes it, while
    /// the connections the bridge closed itself still wait out TIME_WAIT on its port.
    /// </summary>
    [Fact]
    public void BridgeReopensOnItsPortAtOnce()
    {
        // The port is still held by the test's bridge, so a second bridge can't bind it.
        Assert.Throws<SocketException>(() => new BrowserBridge(store, Loopback.Proxy, Loopback.Password, port));
        using (var client = new TcpClient("127.0.0.1", port))
        {
            Assert.Equal("HTTP/1.1 404 Not Found", Request(client, "GET / HTTP/1.1"));
            // After the 404 the bridge closes its side, so the next read returns end of stream.
            Assert.Equal(-1, client.GetStream().ReadByte());
        }
        bridge.Dispose();
        new BrowserBridge(store, Loopback.Proxy, Loopback.Password, port).Dispose();
    }

    [Fact]
    public void ConnectTunnelsListedSitesOnly()
    {
        Put(store.Key, "[\"localhost\"]");
        using (var client = new TcpClient("127.0.0.1", port))
        {
            // localhost is listed, so the bridge answers 200 and carries the echo traffic through
            // Loopback.Proxy.
            Assert.Equal("HTTP/1.1 200 Connection established", Request(client, "CONNECT localhost:" + Loopback.EchoPort.Value + " HTTP/1.1"));
            Loopback.AssertEcho(client.GetStream());
        }
        // example.com is not in the list, so the CONNECT is refused before any upstream is tried.
        using (var client = new TcpClient("127.0.0.1", port))
            Assert.Equal("HTTP/1.1 403 Forbidden", Request(client, "CONNECT example.com:443 HTTP/1.1"));
    }

    [Fact]
    public void BridgeAnswersOtherRequestsAndUpstreamFailures()
    {
        Put(store.Key, "[\"localhost\"]");
        // An absolute-URL GET is not a CONNECT, so even a listed host gets 404.
        using (var client = new TcpClient("127.0.0.1", port))
            Assert.Equal("HTTP/1.1 404 Not Found", Request(client, "GET http://localhost/ HTTP/1.1"));
        // Points upstream at a free port with no listener; the next CONNECT can't open its tunnel
        // and gets 502, which shows SetUpstream reaches new connections.
        bridge.SetUpstream(new ProxySettings { Host = "127.0.0.1", Port = Loopback.FreePort().ToString(), User = "" }, "");
        using (var client = new TcpClient("127.0.0.1", port))
            Assert.Equal("HTTP/1.1 502 Bad Gateway", Request(client, "CONNECT localhost:" + Loopback.EchoPort.Value + " HTTP/1.1"));
    }
}
