// Stand-in for Cloudflare's speed test endpoint (speed.cloudflare.com), which can't be reached
// here. A loopback HTTP/1.1 keep-alive server without TLS: GET /__down?bytes=N answers N bytes,
// POST /__up reads its body and reports the count in cf-meta-upload-bytes. The tests compile it in.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Serves each accepted connection on its own task, reading requests in turn until the client
/// closes. Unlike the public service, which is reached by name on port 443, it listens on a
/// loopback port the system picks, so callers must take the address from Port after construction.
/// </summary>
sealed class CloudflareSpeed : IDisposable
{
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    public CloudflareSpeed()
    {
        listener.Start();
        Task.Run(async delegate
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    var ignored = Task.Run(() => Serve(client));
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        });
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (var stream = new BufferedStream(client.GetStream()))
        {
            // Replies bypass the read buffer, so reading and writing never mix in it.
            var output = client.GetStream();
            var buffer = new byte[65536];
            try
            {
                for (var head = Head(stream); head != null; head = Head(stream))
                {
                    var request = head[0].Split(' ');
                    long length = head.Where(line => line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        .Select(line => long.Parse(line.Substring(15).Trim(), CultureInfo.InvariantCulture)).FirstOrDefault();
                    if (request[0] == "GET" && request[1].StartsWith("/__down?bytes=", StringComparison.Ordinal))
                    {
                        var count = long.Parse(request[1].Substring(14), CultureInfo.InvariantCulture);
                        Send(output, "200 OK", "Content-Length: " + count);
                        for (var left = count; left > 0; left -= buffer.Length) output.Write(buffer, 0, (int)Math.Min(left, buffer.Length));
                    }
                    else if (request[0] == "POST" && request[1] == "/__up")
                    {
                        for (var left = length; left > 0;)
                        {
                            var read = stream.Read(buffer, 0, (int)Math.Min(left, buffer.Length));
                            if (read == 0) return;
                            left -= read;
                        }
                        Send(output, "200 OK", "Content-Length: 0\r\ncf-meta-upload-bytes: " + length);
                    }
                    else
                    {
                        Send(output, "404 Not Found", "Content-Length: 0\r\nConnection: close");
                        return;
                    }
                }
            }
            catch (IOException) { }
        }
    }

    static void Send(Stream stream, string status, string headers)
    {
        var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + headers + "\r\n\r\n");
        stream.Write(head, 0, head.Length);
    }

    /// <summary>
    /// The request line and headers, or null when the client has closed.
    /// </summary>
    static string[] Head(Stream stream)
    {
        var text = new StringBuilder();
        for (var next = stream.ReadByte(); next >= 0; next = stream.ReadByte())
        {
            text.Append((char)next);
            if (text.Length > 3 && text.ToString(text.Length - 4, 4) == "\r\n\r\n")
                return text.ToString(0, text.Length - 4).Split(new[] { "\r\n" }, StringSplitOptions.None);
        }
        return null;
    }

    public void Dispose()
    {
        listener.Stop();
    }
}
