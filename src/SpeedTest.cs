/*
 * Measures latency, download and upload speed through a SOCKS tunnel to an HTTP speed test host,
 * over one TLS connection that every request reuses. Run opens the tunnel, caps the whole test at
 * 35 seconds by closing the socket, and hands a buffered TLS stream to Measure. Measure times
 * empty requests for latency, then for each direction runs a small probe transfer and sizes a
 * second, timed transfer from it. Partial results go to progress after latency and after download.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Net.Security;
using System.Threading;
namespace WelteRel
{
    /// <summary>
    /// A null property marks a value not measured yet.
    /// </summary>
    sealed class SpeedReading
    {
        public double? Latency { get; private set; }
        public double? Download { get; private set; }
        public double? Upload { get; private set; }
        public SpeedReading(double? latency, double? download, double? upload)
        {
            Latency = latency;
            Download = download;
            Upload = upload;
        }
    }

    static class SpeedTest
    {
        const string Host = "speed.cloudflare.com";
        const int HeaderLimit = 16384;

        public static SpeedReading Run(Profile profile, string password, IProgress<SpeedReading> progress)
        {
            // Closing the socket after 35 seconds makes any blocked read or write fail, so the
            // test ends with an exception instead of hanging.
            using (var tcp = SocksProbe.OpenTunnel(profile, password, Host, 443))
            using (new Timer(delegate { tcp.Close(); }, null, 35000, Timeout.Infinite))
            using (var tls = new SslStream(tcp.GetStream()))
            {
                tls.AuthenticateAsClient(Host, null, SslProtocols.Tls12, true);
                // Buffering sends the request line and headers in one write at Flush, and keeps
                // the byte-by-byte reads in Headers cheap.
                using (var stream = new BufferedStream(tls, 32 * 1024)) return Measure(stream, progress);
            }
        }

        internal static SpeedReading Measure(Stream stream, IProgress<SpeedReading> progress)
        {
            var buffer = new byte[65536];
            // The random bytes are the upload payload; downloads also land in this buffer, so it
            // is refilled before uploading.
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(buffer);
            // The first request is not counted, so connection warm-up stays out of the latency
            // samples.
            Request(stream, "__down?bytes=0", 0, 0, buffer);
            var latencies = new double[3];
            for (var i = 0; i < latencies.Length; i++) latencies[i] = Request(stream, "__down?bytes=0", 0, 0, buffer);
            Array.Sort(latencies);
            // Median of the three sorted samples.
            var latency = latencies[1];
            progress.Report(new SpeedReading(latency, null, null));

            var downSeconds = Download(stream, 500000, buffer);
            // Example: 500000 bytes in 0.25 s gives 500000 * 1.5 / 0.25 = 3000000 bytes next, a
            // size expected to take about 1.5 s, kept between 500000 and 10000000.
            var downBytes = NextSample(500000, downSeconds, 10000000);
            var download = Megabits(downBytes, Download(stream, downBytes, buffer));
            progress.Report(new SpeedReading(latency, download, null));

            using (var random = RandomNumberGenerator.Create()) random.GetBytes(buffer);
            var upSeconds = Upload(stream, 250000, latency, buffer);
            var upBytes = NextSample(250000, upSeconds, 5000000);
            var upload = Megabits(upBytes, Upload(stream, upBytes, latency, buffer));
            return new SpeedReading(latency, download, upload);
        }

        static int NextSample(int initial, double seconds, int max)
        {
            return (int)Math.Min(max, Math.Max(initial, initial * 1.5 / Math.Max(0.01, seconds)));
        }

        static double Megabits(int bytes, double seconds)
        {
            // Example: 3000000 bytes in 1.5 s gives 24000000 / 1.5 / 1000000 = 16 megabits per
            // second.
            return bytes * 8.0 / Math.Max(0.001, seconds) / 1000000;
        }

        static double Download(Stream stream, int count, byte[] buffer)
        {
            var path = "__down?bytes=" + count.ToString(CultureInfo.InvariantCulture);
            Request(stream, path, 0, count, buffer);
            // Timing starts after the response headers arrive, so only the body transfer is
            // counted.
            var timer = Stopwatch.StartNew();
            while (count > 0)
            {
                var read = stream.Read(buffer, 0, Math.Min(count, buffer.Length));
                if (read == 0) throw new IOException("Сервер прервал загрузку тестовых данных.");
                count -= read;
            }
            return timer.Elapsed.TotalSeconds;
        }

        static double Upload(Stream stream, int count, double latency, byte[] buffer)
        {
            var milliseconds = Request(stream, "__up", count, 0, buffer);
            // Subtracts one latency from the time to the response headers, but never goes below a
            // tenth of that time. Example: 800 ms with 50 ms latency gives 0.75 s.
            return Math.Max(milliseconds - latency, milliseconds * 0.1) / 1000;
        }

        /// <summary>
        /// Sends one keep-alive request with an optional body from buffer and returns milliseconds
        /// until the first response byte. It requires status 200 and a Content-Length equal to
        /// expectedDownload, and for an upload the echoed cf-meta-upload-bytes, which keeps the
        /// connection in step for the next request. The body is left for the caller to read.
        /// </summary>
        static double Request(Stream stream, string path, int upload, int expectedDownload, byte[] buffer)
        {
            var request = Encoding.ASCII.GetBytes(
                (upload == 0 ? "GET" : "POST") + " /" + path +
                " HTTP/1.1\r\nHost: " + Host + "\r\nConnection: keep-alive\r\nAccept-Encoding: identity\r\n" +
                (upload == 0 ? "" : "Content-Type: application/octet-stream\r\nContent-Length: " + upload.ToString(CultureInfo.InvariantCulture) + "\r\n") +
                "\r\n");
            var timer = Stopwatch.StartNew();
            stream.Write(request, 0, request.Length);
            var left = upload;
            while (left > 0)
            {
                var count = Math.Min(left, buffer.Length);
                stream.Write(buffer, 0, count);
                left -= count;
            }
            stream.Flush();
            var next = stream.ReadByte();
            var millisecondsToHeaders = timer.Elapsed.TotalMilliseconds;
            var headers = Headers(stream, next);
            if (SocksProbe.ParseStatus(headers[0]) != 200) throw new IOException("Сервер замера отклонил запрос.");
            var length = ReadNumber(headers, "Content-Length");
            if (length != expectedDownload || (upload > 0 && ReadNumber(headers, "cf-meta-upload-bytes") != upload))
                throw new IOException("Сервер замера вернул неполные данные.");
            return millisecondsToHeaders;
        }

        /// <summary>
        /// Returns the first matching header whose value parses as a plain non-negative integer, or
        /// -1 if none does.
        /// </summary>
        internal static int ReadNumber(string[] headers, string name)
        {
            var prefix = name + ":";
            foreach (var line in headers)
            {
                int result;
                if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(line.Substring(prefix.Length).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out result))
                    return result;
            }
            return -1;
        }

        /// <summary>
        /// Starting with the byte already read, collects bytes until the last four equal CR LF CR
        /// LF. It returns lines with the status line first and two empty entries at the end, and
        /// throws at HeaderLimit or end of stream.
        /// </summary>
        internal static string[] Headers(Stream stream, int next)
        {
            using (var received = new MemoryStream())
            {
                uint tail = 0;
                for (; next >= 0 && received.Length < HeaderLimit; next = stream.ReadByte())
                {
                    received.WriteByte((byte)next);
                    tail = (tail << 8) | (uint)next;
                    if (tail == 0x0d0a0d0a)
                        return Encoding.ASCII.GetString(received.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                }
            }
            throw new IOException("Не удалось прочитать ответ сервера замера.");
        }
    }
}
