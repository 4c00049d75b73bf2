/*
 * Runs a loopback TCP listener that reads one HTTP request head per connection. A PUT /sites
 * request that carries the store's key as a bearer token replaces the store's domain list. A
 * CONNECT to a listed domain is opened through SocksProbe.OpenTunnel and then piped both ways with
 * CodexRelay.Pipe. Every accepted client and opened tunnel goes into the clients set, and that
 * set's lock also guards the upstream proxy, the password and the stopped flag, so SetUpstream and
 * Dispose can run while requests are served. After Dispose, Track refuses new sockets, so anything
 * accepted or opened during shutdown is closed instead of served.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WelteRel
{
    /// <summary>
    /// Loopback HTTP endpoint for the WELTEREL Sites extension. The extension stores its site list
    /// with PUT /sites and the pairing code, and Chrome's PAC script sends those sites here as
    /// CONNECT, which goes on through the upstream SOCKS5 proxy.
    /// </summary>
    sealed class BrowserBridge : IDisposable
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly BrowserSiteStore store;
        /// <summary>
        /// Read from the store once, here; a PUT must send exactly "Bearer " followed by this
        /// value.
        /// </summary>
        readonly string key;
        readonly TcpListener listener;
        /// <summary>
        /// Holds every open socket, clients and tunnels alike, so Dispose can close them all.
        /// </summary>
        readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        /// <summary>
        /// Replaced by SetUpstream and copied in Serve, both under the clients lock; a tunnel
        /// copies it once, so a change reaches only later CONNECTs.
        /// </summary>
        ProxySettings upstream;
        string password;
        bool stopped;

        public BrowserBridge(BrowserSiteStore store, ProxySettings upstream, string password, int port)
        {
            this.store = store;
            key = store.Key;
            // Set before the listener starts, so the first connection already sees a proxy.
            SetUpstream(upstream, password);
            listener = new TcpListener(IPAddress.Loopback, port);
            // Throws SocketException if another listener holds the port, as
            // BridgeReopensOnItsPortAtOnce expects.
            listener.Start();
            Task.Run(Accept);
        }

        /// <summary>
        /// Applies to new connections; open tunnels keep their proxy.
        /// </summary>
        public void SetUpstream(ProxySettings upstream, string password)
        {
            lock (clients)
            {
                this.upstream = upstream;
                this.password = password;
            }
        }

        async Task Accept()
        {
            try
            {
                while (true)
                {
                    // Stopping the listener makes this pending accept throw
                    // ObjectDisposedException or SocketException, which ends the loop quietly.
                    var client = await listener.AcceptTcpClientAsync();
                    if (!Track(client)) { client.Close(); continue; }
                    // The task is not kept; Serve catches its own socket errors and closes its
                    // sockets in finally.
                    var ignored = Task.Run(() => Serve(client));
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        /// <summary>
        /// False after Dispose, or if the socket is already in the set; the caller must then close
        /// the socket itself.
        /// </summary>
        bool Track(TcpClient client)
        {
            lock (clients)
                return !stopped && clients.Add(client);
        }

        void Close(TcpClient client)
        {
            lock (clients) clients.Remove(client);
            client.Close();
        }

        /// <summary>
        /// One request head a connection; after a CONNECT the connection becomes the tunnel.
        /// </summary>
        async Task Serve(TcpClient client)
        {
            TcpClient tunnel = null;
            try
            {
                // Bounds the synchronous reads of the head and body and the replies to 7.5
                // seconds; a stalled client gets an IOException and is closed.
                client.ReceiveTimeout = 7500;
                client.SendTimeout = 7500;
                var stream = client.GetStream();
                var head = SpeedTest.Headers(stream, stream.ReadByte());
                // The request line, for example "CONNECT localhost:8080 HTTP/1.1", splits into
                // method, target and version.
                var request = head[0].Split(' ');
                if (request.Length == 3 && request[0] == "PUT" && request[1] == "/sites")
                {
                    var length = SpeedTest.ReadNumber(head, "Content-Length");
                    // The length is clamped to 0 through 1 MiB: a negative value reads nothing,
                    // and 5,000,000 reads only the first 1,048,576 bytes.
                    var body = Encoding.UTF8.GetString(CodexRelay.Read(stream, Math.Max(0, Math.Min(length, 1 << 20))));
                    string[] domains = null;
                    // Invalid JSON, or JSON that is not a string array, leaves domains null and
                    // gives 400 below.
                    try { domains = Json.Deserialize<string[]>(body); }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                    // The 14 characters of "Authorization:" are cut off, and the rest must equal
                    // the token exactly. The key is checked before the list, so a wrong key gets
                    // 401 whatever the body holds.
                    if (!head.Any(line => line.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase) && line.Substring(14).Trim() == "Bearer " + key))
                        Answer(stream, "401 Unauthorized");
                    else if (domains == null || !store.SetDomains(domains)) Answer(stream, "400 Bad Request");
                    else Answer(stream, "204 No Content");
                    // One answer per connection; finally closes the socket, matching the
                    // Connection: close header.
                    return;
                }
                int port;
                // LastIndexOf finds the port separator. For "localhost:8080", colon is 9, port is
                // 8080 and host is "localhost". A missing colon, a leading colon, another method
                // or a port outside 1 to 65535 all get 404.
                var colon = request.Length == 3 && request[0] == "CONNECT" ? request[1].LastIndexOf(':') : -1;
                if (colon <= 0 || !int.TryParse(request[1].Substring(colon + 1), out port) || port < 1 || port > 65535)
                {
                    Answer(stream, "404 Not Found");
                    return;
                }
                // Domains are compared ordinally, so the host is lowercased to match the lowercase
                // list that the pairing test shows the store keeps.
                var host = request[1].Substring(0, colon).ToLowerInvariant();
                // The leading dot stops a name like "xexample.com" from matching "example.com".
                if (!store.Domains.Any(domain => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal)))
                {
                    Answer(stream, "403 Forbidden");
                    return;
                }
                ProxySettings proxy;
                string secret;
                // Both values are copied together, so a concurrent SetUpstream can't pair one
                // proxy with another proxy's password.
                lock (clients)
                {
                    proxy = upstream;
                    secret = password;
                }
                // Only IOException becomes 502; a SocketException falls to the outer catch, and
                // the client is closed with no reply.
                try { tunnel = SocksProbe.OpenTunnel(proxy, secret, host, port); }
                catch (IOException) { Answer(stream, "502 Bad Gateway"); return; }
                // Fails only after Dispose; finally then closes the untracked tunnel.
                if (!Track(tunnel)) return;
                CodexRelay.Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                // Both pipe directions run at once, and finally closes both sockets once both have
                // ended.
                await Task.WhenAll(CodexRelay.Pipe(client, tunnel), CodexRelay.Pipe(tunnel, client));
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                Close(client);
                if (tunnel != null) Close(tunnel);
            }
        }

        static void Answer(NetworkStream stream, string status)
        {
            // Every reply has an empty body and announces the close, since Serve closes the
            // connection right after.
            CodexRelay.Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        }

        public void Dispose()
        {
            // Holding the lock while stopping keeps Track from adding a socket between the close
            // loop and Clear.
            lock (clients)
            {
                stopped = true;
                listener.Stop();
                foreach (var client in clients) client.Close();
                clients.Clear();
            }
        }
    }
}
