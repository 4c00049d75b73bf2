/*
 * Runs a local SOCKS5 server on a loopback port and forwards each accepted connection through the
 * upstream SOCKS5 proxy described by ProxySettings. Accept hands each client to Serve. Serve
 * checks the fixed login and the per-instance Secret, reads a CONNECT or UDP ASSOCIATE request,
 * opens an upstream connection, repeats the request there and then pipes bytes both ways. For a
 * CONNECT to port 443 it replies to the client at once and reads the TLS ClientHello. If the
 * server name falls under a listed domain, it asks the upstream for that name instead of the given
 * address, then forwards the buffered ClientHello. Both sockets of each session go into one shared
 * set, which Track caps and Dispose closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace WelteRel
{
    sealed class CodexRelay : IDisposable
    {
        /// <summary>
        /// Upper bound in bytes on how much handshake data ReadClientHello buffers, and on the
        /// ClientHello size it accepts.
        /// </summary>
        const int HandshakeLimit = 0x10000;
        public const string Login = "ls-relay";
        public string Endpoint { get { return listener.LocalEndpoint.ToString(); } }
        /// <summary>
        /// Port 0 lets the system pick a free loopback port, and Endpoint reports the one it
        /// picked.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly ProxySettings upstream;
        readonly string password;
        /// <summary>
        /// A fresh random password for each instance, which local clients must send along with
        /// Login, so only a process given this value can use the relay.
        /// </summary>
        public readonly string Secret = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Holds the local and upstream sockets of live sessions and is guarded by locking the set
        /// itself; stopped is read and written under the same lock.
        /// </summary>
        readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        bool stopped;

        public CodexRelay(ProxySettings upstream, string password)
        {
            this.upstream = upstream;
            this.password = password;
            listener.Server.ExclusiveAddressUse = true;
            listener.Start(32);
            // Accept runs on the thread pool and is not awaited; it ends when Dispose stops the
            // listener and the pending accept throws.
            Task.Run(Accept);
        }

        async Task Accept()
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    // Track refuses once Dispose has run or 96 sockets are held; the refused
                    // client is closed and the loop keeps accepting.
                    if (!Track(client)) { client.Close(); continue; }
                    StartClient(client);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        void StartClient(TcpClient client)
        {
            // Each session runs on its own pool task, so a slow handshake does not hold up
            // accepting.
            Task.Run(async delegate { await Serve(client); });
        }

        bool Track(TcpClient client)
        {
            // The limit of 96 counts local and upstream sockets together, which allows about 48
            // full sessions.
            lock (clients)
                return !stopped && clients.Count < 96 && clients.Add(client);
        }

        void Close(TcpClient client)
        {
            lock (clients) clients.Remove(client);
            client.Close();
        }

        async Task Serve(TcpClient client)
        {
            TcpClient upstreamClient = null;
            try
            {
                // These timeouts bound the blocking handshake reads and writes; socket timeouts do
                // not apply to the asynchronous copies used later by Pipe.
                client.ReceiveTimeout = 7500;
                client.SendTimeout = 7500;
                var stream = client.GetStream();
                AuthenticateLocal(stream);
                var request = Read(stream, 4);
                // Only version 5 with reserved byte 0 and command 1 (CONNECT) or 3 (UDP ASSOCIATE)
                // goes on; otherwise the finally block closes the client without a reply.
                if (request[0] != 5 || request[2] != 0 || (request[1] != 1 && request[1] != 3)) return;
                var command = request[1];
                var destination = ReadAddress(stream, request[3]);
                // Port bytes 1 and 187 are 443 in network order, so only a CONNECT to port 443 is
                // intercepted, whatever the address type.
                var intercept = command == 1 && destination[destination.Length - 2] == 1 &&
                    destination[destination.Length - 1] == 187;
                byte[] original = null;
                if (intercept)
                {
                    Write(stream, new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 });
                    var host = ReadClientHello(stream, out original);
                    // A name outside the list, or no name at all, keeps the requested destination;
                    // either way the buffered bytes go upstream later.
                    if (IsCodexHost(host)) destination = Domain443(host);
                }
                // Tracked before connecting, so Dispose can close it and the session cap counts
                // it.
                upstreamClient = new TcpClient(AddressFamily.InterNetwork);
                if (!Track(upstreamClient)) return;
                var connect = upstreamClient.ConnectAsync(upstream.Host, int.Parse(upstream.Port));
                // The connect is given up after 7.5 seconds, and returning closes both sockets in
                // the finally block.
                if (await Task.WhenAny(connect, Task.Delay(7500)) != connect) return;
                await connect;
                upstreamClient.ReceiveTimeout = 7500;
                upstreamClient.SendTimeout = 7500;
                var upstreamStream = upstreamClient.GetStream();
                SocksProbe.Authorize(upstreamStream, upstream.User, password);
                // One write, since some proxies read the whole request in a single receive.
                Write(upstreamStream, new byte[] { 5, command, 0 }.Concat(destination).ToArray());
                var response = Read(upstreamStream, 4);
                // The bound address is read in full even when intercepting, so the next bytes on
                // the stream are tunnel data.
                var bound = ReadAddress(upstreamStream, response[3]);
                if (!intercept)
                {
                    if (command == 3 && response[1] == 0 && bound[0] == 1 && bound.Skip(1).Take(4).All(delegate(byte b) { return b == 0; }))
                        Array.Copy(((IPEndPoint)upstreamClient.Client.RemoteEndPoint).Address.GetAddressBytes(), 0, bound, 1, 4);
                    // One write, since the engine reads the reply in a single receive.
                    Write(stream, response.Take(3).Concat(bound).ToArray());
                }
                // Checked after relaying the reply, so a client that was not intercepted gets the
                // proxy's own error code, while an intercepted one only sees the connection close.
                if (response[0] != 5 || response[1] != 0) return;
                // original holds every byte read from the client, including a header that ended
                // the scan, so the server receives the same stream the client sent.
                if (original != null) Write(upstreamStream, original);
                await Task.WhenAll(new[] { Pipe(client, upstreamClient), Pipe(upstreamClient, client) });
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                Close(client);
                if (upstreamClient != null) Close(upstreamClient);
            }
        }

        /// <summary>
        /// Copies one direction until the source ends, then half-closes the destination so the peer
        /// sees end of stream while the other direction keeps running. A transport error closes
        /// both sockets, which also ends the opposite Pipe.
        /// </summary>
        internal static async Task Pipe(TcpClient source, TcpClient destination)
        {
            try
            {
                await source.GetStream().CopyToAsync(destination.GetStream());
                destination.Client.Shutdown(SocketShutdown.Send);
            }
            catch (IOException) { source.Close(); destination.Close(); }
            catch (SocketException) { source.Close(); destination.Close(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Server side of the SOCKS5 greeting: it requires username/password method 2, then reads
        /// the version, user and password of the subnegotiation. A failure status is written before
        /// throwing.
        /// </summary>
        void AuthenticateLocal(NetworkStream stream)
        {
            var greeting = Read(stream, 2);
            if (greeting[0] != 5 || !Read(stream, greeting[1]).Contains((byte)2)) throw new IOException("Unexpected local SOCKS5 greeting.");
            Write(stream, new byte[] { 5, 2 });
            var auth = Read(stream, 2);
            var user = Encoding.ASCII.GetString(Read(stream, auth[1]));
            var pass = Encoding.ASCII.GetString(Read(stream, Read(stream, 1)[0]));
            var ok = auth[0] == 1 && user == Login && pass == Secret;
            Write(stream, new byte[] { 1, (byte)(ok ? 0 : 1) });
            if (!ok) throw new IOException("Unexpected local SOCKS5 credentials.");
        }

        internal static byte[] ReadAddress(NetworkStream stream, byte kind)
        {
            // IPv4 and IPv6 carry 4 or 16 address bytes plus 2 port bytes. The result keeps the
            // type byte, the length byte for names and the port, so it can be sent on unchanged.
            if (kind == 1 || kind == 4)
            {
                return new[] { kind }.Concat(Read(stream, kind == 1 ? 6 : 18)).ToArray();
            }
            if (kind == 3)
            {
                var length = Read(stream, 1)[0];
                // Example: type 3 with length 11 reads 11 name bytes plus 2 port bytes, giving a
                // 15-byte array.
                return new byte[] { kind, length }.Concat(Read(stream, length + 2)).ToArray();
            }
            throw new IOException("Invalid SOCKS5 address type.");
        }

        static byte[] Domain443(string host)
        {
            var encoded = Encoding.ASCII.GetBytes(host);
            // Example: "chat.com" becomes 3, 8, the eight ASCII bytes, then 1, 187 for port 443.
            return new byte[] { 3, (byte)encoded.Length }.Concat(encoded).Concat(new byte[] { 1, 187 }).ToArray();
        }

        static bool IsCodexHost(string host)
        {
            // The 253-character cap also keeps the length byte that Domain443 writes within range.
            if (host == null || host.Length > 253 || Uri.CheckHostName(host) != UriHostNameType.Dns) return false;
            var domains = new[] { "chatgpt.com", "openai.com", "oaistatic.com", "oaiusercontent.com", "chat.com" };
            return domains.Any(delegate(string domain)
            {
                // Matches a listed domain itself or any subdomain; the leading dot keeps names
                // such as xchat.com from matching chat.com.
                return string.Equals(host, domain, StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Reads TLS records until a whole ClientHello message is assembled and returns its server
        /// name, or null. Reading stops early on a non-handshake record, a bad length, a message
        /// that is not a ClientHello, or HandshakeLimit.
        /// </summary>
        static string ReadClientHello(NetworkStream stream, out byte[] original)
        {
            using (var received = new MemoryStream())
            using (var message = new MemoryStream())
            {
                while (received.Length < HandshakeLimit)
                {
                    var header = Read(stream, 5);
                    received.Write(header, 0, 5);
                    var length = (header[3] << 8) | header[4];
                    // 22 is the TLS handshake record type and 3 the major version; 18432 is the
                    // largest record length TLS allows. When the loop stops here, the header is
                    // already in received.
                    if (header[0] != 22 || header[1] != 3 || length == 0 || length > 18432 || received.Length + length > HandshakeLimit) break;
                    var fragment = Read(stream, length);
                    received.Write(fragment, 0, fragment.Length);
                    message.Write(fragment, 0, fragment.Length);
                    if (message.Length >= 4)
                    {
                        // GetBuffer returns the underlying array, which may be longer than the
                        // message, so only the computed clientHello end bounds later reads.
                        var handshake = message.GetBuffer();
                        if (handshake[0] != 1) break;
                        // Handshake type 1 is ClientHello, followed by a 24-bit length; the 4-byte
                        // header is added. Example: bytes 1, 0, 1, 252 give 4 + 508 = 512.
                        var clientHello = 4 + (handshake[1] << 16) + (handshake[2] << 8) + handshake[3];
                        if (clientHello > HandshakeLimit) break;
                        if (message.Length >= clientHello)
                        {
                            original = received.ToArray();
                            return ServerName(handshake, clientHello);
                        }
                    }
                }
                original = received.ToArray();
                return null;
            }
        }

        /// <summary>
        /// Walks a ClientHello up to end and returns the server_name host, or null when any length
        /// runs past end. Offset 38 skips the 4-byte header, 2-byte version and 32-byte random;
        /// session id, cipher suites and compression methods are then skipped by their length
        /// prefixes.
        /// </summary>
        internal static string ServerName(byte[] data, int end)
        {
            var offset = 38;
            if (offset >= end) return null;
            offset += 1 + data[offset];
            if (offset + 2 > end) return null;
            offset += 2 + UInt16(data, offset);
            if (offset >= end) return null;
            offset += 1 + data[offset];
            if (offset + 2 > end) return null;
            var extensions = offset + 2 + UInt16(data, offset);
            if (extensions > end) return null;
            offset += 2;
            while (offset + 4 <= extensions)
            {
                var kind = UInt16(data, offset);
                var length = UInt16(data, offset + 2);
                offset += 4;
                if (offset + length > extensions) return null;
                // Extension type 0 is server_name: a 2-byte list length, name type 0, a 2-byte
                // name length and the name. Only the first entry is read.
                if (kind == 0 && length >= 5)
                {
                    var list = UInt16(data, offset);
                    var nameLength = UInt16(data, offset + 3);
                    if (list <= length - 2 && data[offset + 2] == 0 && nameLength > 0 && nameLength <= list - 3)
                        return Encoding.ASCII.GetString(data, offset + 5, nameLength);
                    return null;
                }
                offset += length;
            }
            return null;
        }

        static int UInt16(byte[] data, int index)
        {
            return (data[index] << 8) | data[index + 1];
        }

        /// <summary>
        /// Loops because a NetworkStream read may return fewer bytes than asked; an early end of
        /// stream throws EndOfStreamException, an IOException that Serve catches.
        /// </summary>
        internal static byte[] Read(NetworkStream stream, int count)
        {
            var bytes = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = stream.Read(bytes, offset, count - offset);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return bytes;
        }

        internal static void Write(NetworkStream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            lock (clients)
            {
                // Setting stopped under the lock keeps Track from adding sockets after the set is
                // cleared; the closed sockets make pending reads and copies throw, ending each
                // Serve.
                stopped = true;
                listener.Stop();
                foreach (var client in clients) client.Close();
                clients.Clear();
            }
        }
    }
}
