using System;
using System.Linq;

namespace WelteRel {
    public class ProxySettings {
        public string Host { get; set; }
        public string Port { get; set; }
        public string User { get; set; }
        public string Secret { get; set; }
    }

    public sealed class Profile : ProxySettings {
        public string[] Applications { get; set; }
        public string[] DisabledApplications { get; set; }
        public bool BrowserSitesEnabled { get; set; }

        internal string[] EnabledApplications() {
            // Case is ignored, so a path switched off in any casing is dropped; a null list counts
            // as empty.
            var disabled = new System.Collections.Generic.HashSet<string>(DisabledApplications ?? new string[0], StringComparer.OrdinalIgnoreCase);
            // Keeps the order and any duplicates of Applications.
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
        /// A new entry starts included and on the shared proxy.
        /// </summary>
        public ProgramEntry(string path) { Path = path; SetRoute(false); SetIncluded(true); }
        internal void SetIncluded(bool included) { Included = included; Notify("Included"); }
        internal void SetRoute(bool custom) { RouteLabel = custom ? "Свой прокси" : "Общий прокси"; Notify("RouteLabel"); }
        /// <summary>
        /// The handler is copied first so that a listener leaving between the null check and the
        /// call cannot cause a null call.
        /// </summary>
        private void Notify(string property) { var h = PropertyChanged; if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(property)); }
    }
}
