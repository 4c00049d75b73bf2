using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace WelteRel
{
    /// <summary>
    /// SOCKS5 client side for the checks, the speed test and the relays. Failures are IOException
    /// with a message the window can show as it is.
    /// </summary>
    static class SocksProbe
    {
        const int Timeout = 15000;

        /// <summary>
        /// Offers only the method the settings allow: none without a user, RFC 1929 login with one.
        /// </summary>
        internal static void Authorize(NetworkStream stream, string user, string password)
        {
            var login = !string.IsNullOrEmpty(user);
            CodexRelay.Write(stream, new byte[] { 5, 1, (byte)(login ? 2 : 0) });
            var choice = CodexRelay.Read(stream, 2);
            if (choice[0] != 5 || choice[1] != (login ? 2 : 0)) throw new IOException("Прокси не принял способ входа SOCKS5.");
            if (!login) return;
            var name = Encoding.UTF8.GetBytes(user);
            var secret = Encoding.UTF8.GetBytes(password ?? "");
            CodexRelay.Write(stream, new byte[] { 1, (byte)name.Length }.Concat(name).Concat(new[] { (byte)secret.Length }).Concat(secret).ToArray());
            if (CodexRelay.Read(stream, 2)[1] != 0) throw new IOException("Прокси отклонил логин или пароль.");
        }

        /// <summary>
        /// The client is closed before any exception leaves, so a failed tunnel holds no socket.
        /// </summary>
        internal static TcpClient OpenTunnel(ProxySettings proxy, string password, string host, int port)
        {
            var client = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                var connect = client.BeginConnect(proxy.Host, int.Parse(proxy.Port, CultureInfo.InvariantCulture), null, null);
                if (!connect.AsyncWaitHandle.WaitOne(Timeout)) throw new IOException("Прокси не ответил за 15 секунд.");
                client.EndConnect(connect);
                client.ReceiveTimeout = Timeout;
                client.SendTimeout = Timeout;
                var stream = client.GetStream();
                Authorize(stream, proxy.User, password);
                IPAddress address;
                // An IPv4 literal goes as address type 1, anything else as a name, type 3.
                var target = IPAddress.TryParse(host, out address) && address.AddressFamily == AddressFamily.InterNetwork
                    ? new byte[] { 1 }.Concat(address.GetAddressBytes())
                    : new byte[] { 3, (byte)Encoding.ASCII.GetByteCount(host) }.Concat(Encoding.ASCII.GetBytes(host));
                CodexRelay.Write(stream, new byte[] { 5, 1, 0 }.Concat(target).Concat(new[] { (byte)(port >> 8), (byte)port }).ToArray());
                var reply = CodexRelay.Read(stream, 4);
                if (reply[1] != 0) throw new IOException("Прокси не открыл соединение: код SOCKS5 " + reply[1] + ".");
                CodexRelay.ReadAddress(stream, reply[3]);
                return client;
            }
            catch (SocketException error)
            {
                client.Close();
                throw new IOException("Не удалось подключиться к прокси: " + error.Message, error);
            }
            catch
            {
                client.Close();
                throw;
            }
        }

        /// <summary>
        /// -1 for anything that is not an HTTP status line.
        /// </summary>
        internal static int ParseStatus(string line)
        {
            var parts = (line ?? "").Split(' ');
            int status;
            return parts.Length > 1 && parts[0].StartsWith("HTTP/", StringComparison.Ordinal) && parts[1].Length == 3 &&
                int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out status) ? status : -1;
        }

        internal static void Check(ProxySettings proxy, string password)
        {
            using (OpenTunnel(proxy, password, "example.com", 443)) { }
        }

        /// <summary>
        /// Asks without a token, so HTTP 401 means Codex is reachable through the proxy.
        /// </summary>
        internal static int CheckCodex(ProxySettings proxy, string password)
        {
            using (var tcp = OpenTunnel(proxy, password, "chatgpt.com", 443))
            using (var tls = new SslStream(tcp.GetStream()))
            {
                tls.AuthenticateAsClient("chatgpt.com", null, SslProtocols.Tls12, true);
                var request = Encoding.ASCII.GetBytes("GET /backend-api/me HTTP/1.1\r\nHost: chatgpt.com\r\nConnection: close\r\n\r\n");
                tls.Write(request, 0, request.Length);
                using (var reader = new StreamReader(tls, Encoding.ASCII))
                {
                    // No status line is a failure, not an answer the window reports as "HTTP -1".
                    var status = ParseStatus(reader.ReadLine());
                    if (status < 0) throw new IOException("Codex не прислал HTTP-ответ через этот SOCKS5.");
                    return status;
                }
            }
        }
    }
}
