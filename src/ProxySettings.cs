/*
 * Holds proxy connection settings, checks them, and stores secrets as Base64 text sealed by
 * Windows DPAPI for the current user. Profile adds application paths, a disabled subset and
 * per-application proxy overrides. ProgramEntry is a bindable row that raises PropertyChanged each
 * time its route label or inclusion flag is set.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WelteRel {
    public class ProxySettings {
        public string Host { get; set; }
        public string Port { get; set; }
        public string User { get; set; }
        public string Secret { get; set; }

        /// <summary>
        /// Throws InvalidOperationException with a user-facing message at the first failing check.
        /// On success it rewrites Port in canonical form, so "0080" becomes "80". The password is
        /// passed separately and is not read from Secret.
        /// </summary>
        internal static void ValidateSettings(ProxySettings profile, string password)
        {
            // Only DNS names and IPv4 addresses pass, so IPv6 literals and text with a scheme or
            // port are rejected.
            if (Uri.CheckHostName(profile.Host) != UriHostNameType.Dns && Uri.CheckHostName(profile.Host) != UriHostNameType.IPv4)
                throw new InvalidOperationException("Введите доменное имя или IPv4 прокси без схемы и порта.");
            int port;
            if (!int.TryParse(profile.Port, out port) || port < 1 || port > 65535)
                throw new InvalidOperationException("Введите порт от 1 до 65535.");
            profile.Port = port.ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(profile.User) != string.IsNullOrEmpty(password))
                throw new InvalidOperationException("Введите логин и пароль вместе или оставьте оба поля пустыми.");
            // SOCKS5 stores each length in one byte, and the limit counts UTF-8 bytes rather than
            // characters: 128 Cyrillic letters take 256 bytes and fail.
            if (Encoding.UTF8.GetByteCount(profile.User ?? "") > 255 || Encoding.UTF8.GetByteCount(password) > 255)
                throw new InvalidOperationException("Логин и пароль SOCKS5 должны занимать до 255 байт каждый.");
        }

        /// <summary>
        /// Null or empty becomes "". Because the scope is CurrentUser, only the same Windows user
        /// can unprotect the result.
        /// </summary>
        internal static string Protect(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Throws on malformed Base64, or when the data was sealed by another user.
        /// </summary>
        internal static string Unprotect(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
        }
    }

    public sealed class Profile : ProxySettings {
        public string[] Applications { get; set; }
        public string[] DisabledApplications { get; set; }
        public bool BrowserSitesEnabled { get; set; }

        /// <summary>
        /// Keeps the order of Applications and treats a null list as empty. Paths are dropped when
        /// they match a disabled entry case-insensitively, but duplicates in Applications are kept.
        /// </summary>
        internal string[] EnabledApplications() {
            var disabled = new System.Collections.Generic.HashSet<string>(DisabledApplications ?? new string[0], StringComparer.OrdinalIgnoreCase);
            return (Applications ?? new string[0]).Where(path => !disabled.Contains(path)).ToArray();
        }

        public System.Collections.Generic.Dictionary<string, ProxySettings> AppProxies { get; set; }
    }

    public sealed class ProgramEntry : System.ComponentModel.INotifyPropertyChanged {
        public string Path { get; private set; }
        public string Name { get { return System.IO.Path.GetFileName(Path); } }
        public string RouteLabel { get; private set; }
        public bool Included { get; private set; }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// A new entry starts on the shared proxy and is included.
        /// </summary>
        public ProgramEntry(string path) { Path = path; SetRoute(false); SetIncluded(true); }
        internal void SetIncluded(bool included) { Included = included; Notify("Included"); }
        internal void SetRoute(bool custom) { RouteLabel = custom ? "Свой прокси" : "Общий прокси"; Notify("RouteLabel"); }
        /// <summary>
        /// The handler is copied to a local so that an unsubscribe between the null check and the
        /// call cannot null it.
        /// </summary>
        private void Notify(string property) { var h = PropertyChanged; if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(property)); }
    }
}
