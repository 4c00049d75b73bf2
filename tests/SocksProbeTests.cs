/*
 * Exercises the SOCKS5 helpers against Loopback's proxy with a login, Loopback's open proxy and
 * Loopback's echo server. It checks tunnels with and without a login, refused passwords and
 * status-line parsing. It runs the speed test through a tunnel to the CloudflareSpeed stub, and
 * against a raw server that cuts a body short. It also checks CodexRelay's own local login,
 * including a raw SOCKS5 exchange, and reading the server name from a hand-built TLS ClientHello.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WelteRel;
using Xunit;

public class SocksProbeTests
{
    [Fact]
    public void TunnelCarriesBytesThroughTheProxy()
    {
        using (var tunnel = SocksProbe.OpenTunnel(Loopback.Proxy, Loopback.Password, "127.0.0.1", Loopback.EchoPort.Value))
            Loopback.AssertEcho(tunnel.GetStream());
        // The open proxy takes an empty password.
        using (var tunnel = SocksProbe.OpenTunnel(Loopback.OpenProxy, "", "127.0.0.1", Loopback.EchoPort.Value))
            Loopback.AssertEcho(tunnel.GetStream());
    }

    [Fact]
    public void WrongPasswordIsRefused()
    {
        // Check and CheckCodex both report the refused login as IOException.
        Assert.Throws<IOException>(() => SocksProbe.Check(Loopback.Proxy, "wrong"));
        Assert.Throws<IOException>(() => SocksProbe.CheckCodex(Loopback.Proxy, "wrong"));
    }

    [Fact]
    public void ParseStatusReadsOnlyStatusLines()
    {
        Assert.Equal(401, SocksProbe.ParseStatus("HTTP/1.1 401 Unauthorized"));
        Assert.Equal(403, SocksProbe.ParseStatus("HTTP/1.1 403 Forbidden"));
        Assert.Equal(200, SocksProbe.ParseStatus("HTTP/1.0 200 OK"));
        // A number that is not in the status-line position gives -1.
        Assert.Equal(-1, SocksProbe.ParseStatus("<html>401</html>"));
    }

    /// <summary>
    /// Keeps every progress report, so the test can count them.
    /// </summary>
    sealed class Readings : List<SpeedReading>, IProgress<SpeedReading>
    {
        public void Report(SpeedReading value) { Add(value); }
    }

    [Fact]
    public void SpeedTestMeasuresThroughTheProxy()
    {
        var readings = new Readings();
        using (var server = new CloudflareSpeed())
        using (var tunnel = SocksProbe.OpenTunnel(Loopback.Proxy, Loopback.Password, "127.0.0.1", server.Port))
        {
            var reading = SpeedTest.Measure(new BufferedStream(tunnel.GetStream()), readings);
            Assert.True(reading.Latency > 0 && reading.Download > 0 && reading.Upload > 0);
        }
        // Two reports arrive, and the first comes with Download still null.
        Assert.Equal(2, readings.Count);
        Assert.Null(readings[0].Download);
    }

    [Fact]
    public void SpeedTestFailsWhenTheServerStopsMidBody()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(delegate
        {
            using (var server = listener.AcceptTcpClient())
            {
                // Four complete empty replies come first, then one whose Content-Length promises
                // 500000 bytes, though only the 7 bytes of "partial" follow before the send side
                // closes.
                var answers = string.Concat(Enumerable.Repeat("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n", 4)) + "HTTP/1.1 200 OK\r\nContent-Length: 500000\r\n\r\npartial";
                var bytes = Encoding.ASCII.GetBytes(answers);
                server.GetStream().Write(bytes, 0, bytes.Length);
                server.Client.Shutdown(SocketShutdown.Send);
                // Keeps reading whatever the client sends until the client closes, so only the
                // short body is cut off.
                server.GetStream().CopyTo(Stream.Null);
            }
        });
        using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            Assert.Throws<IOException>(() => SpeedTest.Measure(client.GetStream(), new Readings()));
        listener.Stop();
    }

    [Fact]
    public void CodexRelayForwardsItsOwnLoginOnly()
    {
        using (var relay = new CodexRelay(Loopback.Proxy, Loopback.Password))
        {
            // relay.Endpoint is "host:port"; the test connects to its port as CodexRelay.Login.
            var local = new ProxySettings { Host = "127.0.0.1", Port = relay.Endpoint.Split(':')[1], User = CodexRelay.Login };
            using (var tunnel = SocksProbe.OpenTunnel(local, relay.Secret, "127.0.0.1", Loopback.EchoPort.Value))
                Loopback.AssertEcho(tunnel.GetStream());
            // The relay accepts only its own secret.
            Assert.Throws<IOException>(() => SocksProbe.OpenTunnel(local, "wrong", "127.0.0.1", Loopback.EchoPort.Value));
            using (var engine = new TcpClient("127.0.0.1", int.Parse(local.Port)))
            {
                // The engine reads the reply to its CONNECT with a single receive.
                SocksProbe.Authorize(engine.GetStream(), CodexRelay.Login, relay.Secret);
                CodexRelay.Write(engine.GetStream(), new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(Loopback.EchoPort.Value >> 8), (byte)Loopback.EchoPort.Value });
                // A SOCKS5 reply with an IPv4 address is 10 bytes: version, reply, reserved, type,
                // four address bytes and two port bytes. All 10 must come in one read.
                Assert.Equal(10, engine.GetStream().Read(new byte[64], 0, 64));
            }
        }
    }

    [Fact]
    public void ServerNameReadsSniFromClientHello()
    {
        var name = Encoding.ASCII.GetBytes("chatgpt.com");
        // The server_name extension: type 0, extension length, list length, name type 0
        // (host_name) and a two-byte name length, then the name.
        var sni = new byte[] { 0, 0, 0, (byte)(name.Length + 5), 0, (byte)(name.Length + 3), 0, 0, (byte)name.Length }.Concat(name).ToArray();
        // Version 3,3, 32 zero random bytes, an empty session id, one cipher suite 0x1301, one
        // null compression method, then the extensions length.
        var body = new byte[] { 3, 3 }.Concat(new byte[32]).Concat(new byte[] { 0, 0, 2, 0x13, 1, 1, 0, 0, (byte)sni.Length }).Concat(sni).ToArray();
        // The handshake header: type 1 (ClientHello) and a three-byte length, with no TLS record
        // header.
        var hello = new byte[] { 1, 0, 0, (byte)body.Length }.Concat(body).ToArray();

        Assert.Equal("chatgpt.com", CodexRelay.ServerName(hello, hello.Length));
        // Cutting off the last 3 bytes leaves the name incomplete, so no name is returned.
        Assert.Null(CodexRelay.ServerName(hello, hello.Length - 3));
    }
}
