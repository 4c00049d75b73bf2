using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace WelteRel
{
    /// <summary>
    /// Both properties stay null until assigned, so readers must allow for that.
    /// </summary>
    public sealed class BrowserSiteConfig
    {
        public string PairingSecret { get; set; }
        public string[] Domains { get; set; }
    }

    /// <summary>
    /// browser-sites.json in the data folder. The bridge's threads and the window share one
    /// store, so every access takes the lock.
    /// </summary>
    sealed class BrowserSiteStore
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly string file;
        readonly BrowserSiteConfig config = new BrowserSiteConfig();

        public BrowserSiteStore(string directory)
        {
            file = Path.Combine(directory, "browser-sites.json");
            if (File.Exists(file)) config = Json.Deserialize<BrowserSiteConfig>(File.ReadAllText(file));
        }

        /// <summary>
        /// Made on first use and kept with DPAPI like the proxy password, so a file made by another
        /// Windows user throws CryptographicException.
        /// </summary>
        public string Key
        {
            get
            {
                lock (config)
                {
                    if (string.IsNullOrEmpty(config.PairingSecret))
                    {
                        var bytes = new byte[16];
                        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
                        config.PairingSecret = ProxySettings.Protect(BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant());
                        Save();
                    }
                    return ProxySettings.Unprotect(config.PairingSecret);
                }
            }
        }

        public string[] Domains
        {
            get { lock (config) return config.Domains ?? new string[0]; }
        }

        /// <summary>
        /// Keeps the list trimmed, lower case and without repeats, and only when every entry is a
        /// DNS name, so the extension can tell the user what was not kept.
        /// </summary>
        internal bool SetDomains(IEnumerable<string> domains)
        {
            var names = domains.Select(name => (name ?? "").Trim().ToLowerInvariant()).Distinct().ToArray();
            if (names.Any(name => Uri.CheckHostName(name) != UriHostNameType.Dns)) return false;
            lock (config)
            {
                config.Domains = names;
                Save();
            }
            return true;
        }

        /// <summary>
        /// A temporary file replaces the old one, so a failed write leaves it whole.
        /// </summary>
        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var temporaryFile = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporaryFile, Json.Serialize(config), new UTF8Encoding(false));
                if (File.Exists(file)) File.Replace(temporaryFile, file, null);
                else File.Move(temporaryFile, file);
            }
            finally
            {
                if (File.Exists(temporaryFile)) File.Delete(temporaryFile);
            }
        }
    }
}
