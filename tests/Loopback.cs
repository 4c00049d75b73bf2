using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelteRel;
using Xunit;

// Mono makes its DPAPI key on first use; two test classes making it at once get two keys.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Debian's microsocks as the upstream SOCKS5 proxy, one with a login and one without, and a
/// loopback echo to reach through them. All run until the test process ends.
/// </summary>
static class Loopback
{
    public const string User = "tester";
    public const string Password = "пароль-1";
    static readonly Lazy<int> AuthPort = new Lazy<int>(() => Microsocks(" -u " + User + " -P " + Password));
    static readonly Lazy<int> OpenPort = new Lazy<int>(() => Microsocks(""));
    public static readonly Lazy<int> EchoPort = new Lazy<int>(Echo);

    public static ProxySettings Proxy { get { return new ProxySettings { Host = "127.0.0.1", Port = AuthPort.Value.ToString(CultureInfo.InvariantCulture), User = User }; } }

    public static ProxySettings OpenProxy { get { return new ProxySettings { Host = "127.0.0.1", Port = OpenPort.Value.ToString(CultureInfo.InvariantCulture), User = "" }; } }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static int Microsocks(string login)
    {
        var port = FreePort();
        var process = Process.Start(new ProcessStartInfo("microsocks", "-i 127.0.0.1 -p " + port + login) { UseShellExecute = false });
        AppDomain.CurrentDomain.ProcessExit += delegate { process.Kill(); };
        for (var attempt = 0; ; attempt++)
        {
            try { using (new TcpClient("127.0.0.1", port)) return port; }
            catch (SocketException) when (attempt < 50) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Listens on 127.0.0.1 and, where it can, ::1 with the same port, since microsocks may
    /// resolve "localhost" to either.
    /// </summary>
    static int Echo()
    {
        var v4 = new TcpListener(IPAddress.Loopback, 0);
        var port = ((IPEndPoint)Listen(v4).LocalEndpoint).Port;
        try { Listen(new TcpListener(IPAddress.IPv6Loopback, port)); }
        catch (SocketException) { }
        return port;
    }

    static TcpListener Listen(TcpListener listener)
    {
        listener.Start();
        Task.Run(async delegate
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                var ignored = client.GetStream().CopyToAsync(client.GetStream());
            }
        });
        return listener;
    }

    public static void AssertEcho(Stream stream)
    {
        var sent = Encoding.UTF8.GetBytes("туда и обратно");
        stream.Write(sent, 0, sent.Length);
        var received = new byte[sent.Length];
        for (int offset = 0, read = 1; offset < received.Length && read > 0; offset += read) read = stream.Read(received, offset, received.Length - offset);
        Assert.Equal(sent, received);
    }
}
