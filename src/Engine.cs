using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace WelteRel
{
    /// <summary>
    /// One upstream proxy and the programs sent to it. Password is plain text, so a route lives
    /// only in memory.
    /// </summary>
    sealed class ProxyRoute
    {
        public ProxySettings Settings { get; set; }
        public string Password { get; set; }
        public string[] Applications { get; set; }
        public bool Codex { get; set; }
    }

    /// <summary>
    /// Runs ProxiFyre from a fresh session folder under the runtime root. Codex routes go through
    /// a local CodexRelay, which keeps the upstream login out of the engine's configuration. Dispose
    /// undoes one Start, and the same object may start again afterwards.
    /// </summary>
    sealed class Engine : IDisposable
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly List<CodexRelay> relays = new List<CodexRelay>();
        Process process;
        List<string> rules;
        string session;

        public bool IsRunning
        {
            get { return process != null && !process.HasExited; }
        }

        /// <summary>
        /// Reads the path only. The launcher and its worker both sit below the package folder, so
        /// they give the same name.
        /// </summary>
        internal static string CodexPackage(string path)
        {
            var folders = path.Split('\\', '/');
            for (var i = folders.Length - 2; i >= 0; i--)
                if (folders[i].StartsWith("OpenAI.Codex_", StringComparison.OrdinalIgnoreCase)) return folders[i];
            return null;
        }

        /// <summary>
        /// Programs with the same Codex flag and the same proxy and login share one route, in the
        /// order of their first program. Every route is validated, so bad settings throw before
        /// anything starts.
        /// </summary>
        internal static ProxyRoute[] PlanRoutes(Profile profile, string password)
        {
            var routes = new List<ProxyRoute>();
            foreach (var path in profile.EnabledApplications())
            {
                // A profile read back from JSON holds a plain dictionary, so keys are compared here.
                var own = (profile.AppProxies ?? new Dictionary<string, ProxySettings>())
                    .FirstOrDefault(entry => string.Equals(entry.Key, path, StringComparison.OrdinalIgnoreCase)).Value;
                var source = own ?? profile;
                var settings = new ProxySettings { Host = source.Host, Port = source.Port, User = source.User };
                var secret = own == null ? password : ProxySettings.Unprotect(own.Secret);
                ProxySettings.ValidateSettings(settings, secret);
                var codex = CodexPackage(path) != null;
                var route = routes.FirstOrDefault(r => r.Codex == codex && r.Settings.Host == settings.Host && r.Settings.Port == settings.Port &&
                    (r.Settings.User ?? "") == (settings.User ?? "") && r.Password == secret);
                if (route == null) routes.Add(new ProxyRoute { Settings = settings, Password = secret, Applications = new[] { path }, Codex = codex });
                else route.Applications = route.Applications.Concat(new[] { path }).ToArray();
            }
            return routes.ToArray();
        }

        /// <summary>
        /// ProxiFyre's app-config.json for the planned routes.
        /// </summary>
        internal static string Configuration(Profile profile, string password)
        {
            return Configuration(PlanRoutes(profile, password));
        }

        static string Configuration(IEnumerable<ProxyRoute> routes)
        {
            var proxies = routes.Select(route =>
            {
                var entry = new Dictionary<string, object>
                {
                    { "appNames", route.Applications },
                    { "socks5ProxyEndpoint", route.Settings.Host + ":" + route.Settings.Port },
                };
                if (!string.IsNullOrEmpty(route.Settings.User))
                {
                    entry["username"] = route.Settings.User;
                    entry["password"] = route.Password;
                }
                entry["supportedProtocols"] = new[] { "TCP", "UDP" };
                return entry;
            });
            return Json.Serialize(new Dictionary<string, object> { { "logLevel", "Error" }, { "proxies", proxies.ToArray() } });
        }

        /// <summary>
        /// Everything made here is kept in fields as soon as it exists, so Dispose after a failed
        /// Start cleans up whatever was done.
        /// </summary>
        public void Start(ProxyRoute[] routes)
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELTEREL DESCTOP", "runtime");
            RoutingFirewall.RemoveAbandoned(root);
            if (Directory.Exists(root))
                foreach (var leftover in Directory.GetDirectories(root, "session-*")) Delete(leftover);
            session = Path.Combine(root, "session-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(session);
            using (var archive = new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("Engine.zip"))) archive.ExtractToDirectory(session);
            var engineRoutes = new List<ProxyRoute>();
            foreach (var route in routes)
            {
                if (!route.Codex)
                {
                    engineRoutes.Add(route);
                    continue;
                }
                // The engine logs in to the relay, and the relay to the upstream proxy.
                var relay = new CodexRelay(route.Settings, route.Password);
                relays.Add(relay);
                var endpoint = relay.Endpoint.Split(':');
                engineRoutes.Add(new ProxyRoute { Settings = new ProxySettings { Host = endpoint[0], Port = endpoint[1], User = CodexRelay.Login }, Password = relay.Secret, Applications = route.Applications, Codex = true });
            }
            var executable = Path.Combine(session, "ProxiFyre.exe");
            File.WriteAllText(Path.Combine(session, "app-config.json"), Configuration(engineRoutes));
            rules = RoutingFirewall.AllowEngine(executable);
            process = Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = session, UseShellExecute = false, CreateNoWindow = true });
        }

        public void Dispose()
        {
            if (process != null)
            {
                try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
                process.Dispose();
                process = null;
            }
            foreach (var relay in relays) relay.Dispose();
            relays.Clear();
            RoutingFirewall.Remove(rules);
            rules = null;
            if (session != null) Delete(session);
            session = null;
        }

        /// <summary>
        /// A folder still in use by a running engine stays for a later Start to remove.
        /// </summary>
        static void Delete(string folder)
        {
            try { Directory.Delete(folder, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// msiexec runs elevated through the shell; a declined prompt throws Win32Exception 1223.
        /// </summary>
        internal static int InstallDriver(string dataDirectory)
        {
            Directory.CreateDirectory(dataDirectory);
            string installer;
            using (var archive = new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("Engine.zip")))
            {
                var entry = archive.Entries.First(item => item.Name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase));
                installer = Path.Combine(dataDirectory, entry.Name);
                entry.ExtractToFile(installer, true);
            }
            using (var msiexec = Process.Start(new ProcessStartInfo("msiexec", "/i \"" + installer + "\" /passive /norestart") { Verb = "runas", UseShellExecute = true }))
            {
                msiexec.WaitForExit();
                return msiexec.ExitCode;
            }
        }
    }
}
