/*
 * Runs the main window of a per-application SOCKS5 routing tool. The window is loaded from
 * embedded XAML. The code keeps a list of executables, each with an include flag and an optional
 * per-application proxy, and stores that list as a JSON profile whose password is passed through
 * Protect. When routing is switched on, Engine.PlanRoutes turns the profile into routes that the
 * engine starts. The busy and active flags are shared by every action and decide through Refresh
 * what the user may touch, and a one-second timer watches the engine and the browser bridge. A
 * non-elevated Toggle saves the profile, relaunches the program elevated with --enable and closes,
 * and the new copy calls Toggle once it has loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using static WelteRel.ProxySettings;

namespace WelteRel
{
    /// <summary>
    /// Owns the window and all of its state. Every handler runs on the UI thread, and only the
    /// engine start, the probes, the speed test and the driver install are moved to Task.Run.
    /// </summary>
    internal sealed class Dashboard
    {
        private const string Title = "WELTEREL DESCTOP";
        private const string DirectNote = "Системный DNS использует обычное подключение. Для UDP нужна поддержка на прокси.";
        /// <summary>
        /// One serializer is shared for reading and writing profiles, both in the window and in
        /// SelfTest.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Per-user folder that holds profile.json, the browser site store and files used by the
        /// driver installer.
        /// </summary>
        private static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WELTEREL DESCTOP");
        private static readonly string ProfileFile = Path.Combine(DataDirectory, "profile.json");
        private readonly Window window;
        /// <summary>
        /// Bound to the Applications list. Each entry's Included flag is the source of truth for
        /// DisabledApplications when the profile is read.
        /// </summary>
        private readonly ObservableCollection<ProgramEntry> apps = new ObservableCollection<ProgramEntry>();
        /// <summary>
        /// Paths the user unchecked, compared case-insensitively. It is filled before entries are
        /// created so that new entries start with the right check state.
        /// </summary>
        private readonly HashSet<string> disabledApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Custom proxies by executable path, compared case-insensitively. Entries of one Codex
        /// package point at the same ProxySettings instance, because AddProgramEntry and
        /// SaveAppProxy copy the reference.
        /// </summary>
        private readonly Dictionary<string, ProxySettings> appProxies = new Dictionary<string, ProxySettings>(StringComparer.OrdinalIgnoreCase);
        private readonly Engine engine = new Engine();
        private readonly DispatcherTimer timer;
        private readonly bool elevated;
        /// <summary>
        /// True while an async operation runs. Refresh disables the controls, and Closing refuses
        /// to close the window while it is set.
        /// </summary>
        private bool busy;
        /// <summary>
        /// True while the engine runs routes started by Toggle. The timer clears it if the engine
        /// stops by itself.
        /// </summary>
        private bool active;
        private bool driverPresent;
        /// <summary>
        /// Set just before the window closes for the elevated relaunch, so Closing neither cancels
        /// nor saves a second time.
        /// </summary>
        private bool restarting;
        /// <summary>
        /// Cleared when the stored profile cannot be read, so that the damaged file is never
        /// overwritten by this session.
        /// </summary>
        private bool canSave = true;
        private bool browserSitesEnabled;
        /// <summary>
        /// Records whether the routes now running include chrome.exe. StartBrowserBridge refuses to
        /// start while this is true.
        /// </summary>
        private bool activeChromeRouted;
        private BrowserSiteStore browserStore;
        /// <summary>
        /// Null whenever the bridge is not running. The timer and ShowBrowserSites both test it to
        /// decide whether to start one.
        /// </summary>
        private BrowserBridge browserBridge;

        /// <summary>
        /// Looks the named element up again on every call. A missing name yields null and a wrong
        /// type throws InvalidCastException.
        /// </summary>
        private T Control<T>(string name) where T : FrameworkElement
        {
            return (T)window.FindName(name);
        }

        private TextBox HostInput { get { return Control<TextBox>("ProxyHost"); } }

        private TextBox PortInput { get { return Control<TextBox>("ProxyPort"); } }

        private TextBox UserInput { get { return Control<TextBox>("ProxyUser"); } }

        private PasswordBox PasswordInput { get { return Control<PasswordBox>("ProxyPassword"); } }

        private ListBox AppList { get { return Control<ListBox>("Applications"); } }

        /// <summary>
        /// Builds the window in a fixed order. The XAML and the list binding come first, because
        /// Restore and the preview data both fill the list. All handlers are attached next, and the
        /// timer and the first Refresh come last. In preview mode the saved profile is never read.
        /// </summary>
        private Dashboard(bool preview)
        {
            window = (Window)XamlReader.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream("Main.xaml"));
            window.Icon = BitmapFrame.Create(Assembly.GetExecutingAssembly().GetManifestResourceStream("LS.ico"));
            using (var mark = Assembly.GetExecutingAssembly().GetManifestResourceStream("LS-Shield.png"))
                Control<Image>("BrandMark").Source = BitmapFrame.Create(mark, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            AppList.ItemsSource = apps;
            // The CheckBoxes in the item template raise ButtonBase.Click, and it bubbles up to the
            // list. ChangeAppSelection ignores clicks that do not come from a CheckBox.
            AppList.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(ChangeAppSelection));
            driverPresent = HasDriver();
            // Default port. Restore overwrites it when a profile exists.
            PortInput.Text = "1080";
            Say(driverPresent ? DirectNote : "Установите сетевой компонент, чтобы включить маршрутизацию.");
            if (!preview) Restore();
            if (preview)
            {
                HostInput.Text = "proxy.example.com";
                apps.Add(new ProgramEntry(@"C:\Program Files\Mozilla Firefox\firefox.exe"));
                ProgramEntry telegram = new ProgramEntry(@"C:\Program Files\Telegram Desktop\Telegram.exe");
                telegram.SetRoute(true);
                telegram.SetIncluded(false);
                apps.Add(telegram);
            }
            Control<Button>("Toggle").Click += async (s, e) => await Toggle();
            Control<Button>("BrowserSites").Click += (s, e) => ShowBrowserSites();
            Control<Button>("TestProxy").Click += async (s, e) => await RunProxyTest(false);
            Control<Button>("TestCodex").Click += async (s, e) => await RunProxyTest(true);
            Control<Button>("MeasureSpeed").Click += async (s, e) => await MeasureSpeed();
            Control<Button>("InstallDriver").Click += async (s, e) => await Install();
            Control<Button>("AddApp").Click += (s, e) => AddApps();
            Control<Button>("EditAppProxy").Click += (s, e) => EditAppProxy();
            // Removes only the selected entry, together with its custom proxy and its disabled
            // mark, even if it belongs to a Codex group. Refresh allows this button only when
            // routing is off and nothing is busy.
            Control<Button>("RemoveApp").Click += (s, e) => { if (AppList.SelectedItem != null) { ProgramEntry selected = (ProgramEntry)AppList.SelectedItem; appProxies.Remove(selected.Path); disabledApps.Remove(selected.Path); apps.Remove(selected); SaveWithFeedback(); Refresh(); } };
            AppList.SelectionChanged += (s, e) => Refresh();
            // Closing is cancelled while busy, unless the window closes for the elevated relaunch.
            // Otherwise the profile is saved, except in preview or relaunch, and the timer, the
            // bridge and the engine are shut down.
            window.Closing += (s, e) => { if (busy && !restarting) e.Cancel = true; else { if (!preview && !restarting) SaveWithFeedback(); timer.Stop(); StopBrowserBridge(); engine.Dispose(); } };
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each second, a bridge that should run but does not is retried. If the engine has
            // stopped while marked active, the state is reset and the user is told that routing is
            // off.
            timer.Tick += (s, e) => { if (browserSitesEnabled && browserBridge == null && !busy) TryStartBrowserBridge(); if (active && !engine.IsRunning) { active = false; activeChromeRouted = false; engine.Dispose(); Say("Сетевой компонент остановился. Маршрутизация выключена.", true); Refresh(); } };
            timer.Start();
            Refresh();
        }

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Preview needs exactly two arguments. The second one is the PNG path that
                // ContentRendered writes.
                bool preview = args.Length == 2 && args[0] == "--preview";
                // Self-test runs before any Application object exists and returns its code
                // directly.
                if (args.Length == 2 && args[0] == "--self-test") return SelfTest(args[1]);
                Application app = new Application();
                Dashboard dashboard = new Dashboard(preview);
                // After the first render, the window content is drawn into a 1024×723 bitmap at 96
                // DPI, saved as PNG to args[1], and the window is closed, which ends app.Run.
                if (preview) dashboard.window.ContentRendered += delegate
                {
                    Visual root = (Visual)dashboard.window.Content;
                    RenderTargetBitmap bitmap = new RenderTargetBitmap(1024, 723, 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(root);
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using (FileStream file = File.Create(args[1])) encoder.Save(file);
                    dashboard.window.Close();
                };
                // --enable may appear anywhere in the arguments. Routing starts on load only if
                // this process is elevated, so a non-elevated start with --enable just opens the
                // window.
                if (args.Contains("--enable")) dashboard.window.Loaded += async delegate
                {
                    if (dashboard.elevated) await dashboard.Toggle();
                };
                return app.Run(dashboard.window);
            }
            catch (Exception error)
            {
                // In a two-argument switch mode the error goes to args[1] plus ".error.txt"
                // instead of a dialog. A lone --enable is one argument, so it shows a message box.
                if (args.Length == 2 && args[0].StartsWith("--", StringComparison.Ordinal)) File.WriteAllText(args[1] + ".error.txt", error.ToString());
                else MessageBox.Show(error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }

        /// <summary>
        /// Checks the pure helpers, the embedded resources and route planning. Any failed check
        /// throws, and Main turns that into an error file and exit code 1. If every check passes,
        /// the engine configuration built from the first profile is written to path and 0 is
        /// returned.
        /// </summary>
        private static int SelfTest(string path)
        {
            Profile profile = new Profile
            {
                Host = "127.0.0.1",
                Port = "1080",
                User = "test",
                Applications = new[] { @"C:\Program Files\Sample\sample.exe" },
            };
            string windowsApp = @"C:\Program Files\WindowsApps\OpenAI.Codex_1.0.0.0_x64__example\app\Codex.exe";
            string expectedWorker = @"C:\Program Files\WindowsApps\OpenAI.Codex_1.0.0.0_x64__example\app\resources\codex.exe";
            // The desktop executable and its ChatGPT.exe twin must both map to the worker under
            // app\resources. The worker itself, and a Codex.exe outside a package folder, must map
            // to null.
            if (CodexWorker(windowsApp) != expectedWorker ||
                CodexWorker(windowsApp.Replace("Codex.exe", "ChatGPT.exe")) != expectedWorker ||
                CodexWorker(expectedWorker) != null ||
                CodexWorker(@"C:\Users\Example\Codex.exe") != null)
                throw new InvalidOperationException("Codex worker discovery failed.");
            if (SocksProbe.ParseStatus("HTTP/1.1 401 Unauthorized") != 401 ||
                SocksProbe.ParseStatus("HTTP/1.1 403 Forbidden") != 403)
                throw new InvalidOperationException("HTTPS status parser failed.");
            // The protected text must not contain the plain text, and Unprotect must give back the
            // original.
            if (Protect("тест").Contains("тест") || Unprotect(Protect("тест")) != "тест")
                throw new InvalidOperationException("DPAPI round trip failed.");
            using (ZipArchive archive = new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("Engine.zip")))
            {
                if (!archive.Entries.Any(entry => entry.Name == "ProxiFyre.exe")) throw new InvalidOperationException("Engine resource missing.");
            }
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AppProxy.xaml"))
            {
                Window dialog = (Window)XamlReader.Load(stream);
                if (!(dialog.FindName("SaveProxy") is Button)) throw new InvalidOperationException("Proxy editor failed to load.");
            }
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BrowserSites.xaml"))
            {
                Window dialog = (Window)XamlReader.Load(stream);
                if (!(dialog.FindName("Copy") is Button)) throw new InvalidOperationException("Browser links dialog failed to load.");
            }
            // A profile without AppProxies must still plan a single route that uses the main host.
            Profile roundTrip = Json.Deserialize<Profile>(Json.Serialize(profile));
            if (Engine.PlanRoutes(roundTrip, "test-password").Single().Settings.Host != profile.Host) throw new InvalidOperationException("Legacy proxy profile failed.");
            // Three applications: two from one Codex package and one with its own proxy. The proxy
            // key is uppercased, and the test expects it to still match the mixed-case application
            // path after a JSON round trip.
            Profile separateProxy = new Profile
            {
                Host = "default.example",
                Port = "1080",
                User = "main",
                Applications = new[] { windowsApp, expectedWorker, @"C:\Program Files\Telegram Desktop\Telegram.exe" },
                AppProxies = new Dictionary<string, ProxySettings>
                {
                    { @"C:\Program Files\Telegram Desktop\Telegram.exe".ToUpperInvariant(), new ProxySettings { Host = "telegram.example", Port = "1081", User = "tg", Secret = Protect("custom-private") } },
                },
            };
            string separateJson = Json.Serialize(separateProxy);
            // The serialized profile must hold only the protected form of the per-app password.
            if (separateJson.Contains("custom-private")) throw new InvalidOperationException("Unprotected proxy password in profile.");
            separateProxy = Json.Deserialize<Profile>(separateJson);
            ProxyRoute[] routes = Engine.PlanRoutes(separateProxy, "default-private");
            // Expected plan: one Codex route that carries both package executables with the main
            // settings and password, and one route for the other application with its own host and
            // unprotected password.
            if (routes.Length != 2 ||
                routes.Single(route => route.Codex).Applications.Length != 2 ||
                routes.Single(route => route.Codex).Settings.Host != "default.example" ||
                routes.Single(route => route.Codex).Password != "default-private" ||
                routes.Single(route => !route.Codex).Applications.Single() != @"C:\Program Files\Telegram Desktop\Telegram.exe" ||
                routes.Single(route => !route.Codex).Settings.Host != "telegram.example" ||
                routes.Single(route => !route.Codex).Password != "custom-private")
                throw new InvalidOperationException("Per-application proxy routing failed.");
            // Disabling the application with a custom proxy must drop its route while keeping its
            // entry in AppProxies.
            separateProxy.DisabledApplications = new[] { @"C:\Program Files\Telegram Desktop\Telegram.exe".ToUpperInvariant() };
            Profile selected = Json.Deserialize<Profile>(Json.Serialize(separateProxy));
            ProxyRoute[] selectedRoutes = Engine.PlanRoutes(selected, "default-private");
            if (selectedRoutes.Length != 1 || !selectedRoutes[0].Codex ||
                selectedRoutes[0].Applications.Length != 2 ||
                !selected.AppProxies.ContainsKey(@"C:\Program Files\Telegram Desktop\Telegram.exe".ToUpperInvariant()))
                throw new InvalidOperationException("Disabling an application lost its proxy or matched its traffic.");
            // With every application disabled, the plan must be empty rather than a rule that
            // matches all traffic.
            selected.DisabledApplications = selected.Applications;
            if (Engine.PlanRoutes(selected, "default-private").Length != 0)
                throw new InvalidOperationException("An empty selection must not generate a catch-all rule.");
            // Shows a hidden, non-activated copy of the main window with one entry, so the item
            // template is actually built.
            Window checkboxWindow = (Window)XamlReader.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream("Main.xaml"));
            ListBox checkboxList = (ListBox)checkboxWindow.FindName("Applications");
            checkboxList.ItemsSource = new ProgramEntry[] { new ProgramEntry(@"C:\Program Files\Telegram Desktop\Telegram.exe") };
            checkboxWindow.ShowActivated = false;
            checkboxWindow.ShowInTaskbar = false;
            checkboxWindow.Opacity = 0;
            checkboxWindow.Show();
            try
            {
                checkboxWindow.UpdateLayout();
                Queue<DependencyObject> pending = new Queue<DependencyObject>();
                pending.Enqueue(checkboxList);
                CheckBox checkbox = null;
                // Breadth-first walk of the visual tree from the list, which stops at the first
                // CheckBox it finds.
                while (pending.Count > 0 && checkbox == null)
                {
                    DependencyObject item = pending.Dequeue();
                    checkbox = item as CheckBox;
                    for (int child = 0; child < VisualTreeHelper.GetChildrenCount(item); child++) pending.Enqueue(VisualTreeHelper.GetChild(item, child));
                }
                if (checkbox == null || checkbox.IsChecked != true) throw new InvalidOperationException("Default application checkbox was not checked.");
                bool toggled = false;
                checkboxList.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(delegate(object sender, RoutedEventArgs eventArgs)
                {
                    toggled = eventArgs.OriginalSource == checkbox && checkbox.IsChecked == false;
                }));
                // The protected ToggleButton.OnClick is called through reflection. It flips
                // IsChecked and raises Click, which must bubble to the list with the box now
                // unchecked.
                typeof(System.Windows.Controls.Primitives.ToggleButton).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(checkbox, new object[] { });
                if (!toggled) throw new InvalidOperationException("Checkbox click did not reach the applications list.");
            }
            finally
            {
                checkboxWindow.Close();
            }
            // Once the custom proxies are cleared, every route must fall back to the main host.
            separateProxy.AppProxies.Clear();
            if (Engine.PlanRoutes(separateProxy, "default-private").Any(route => route.Settings.Host != "default.example")) throw new InvalidOperationException("Restoring the default route failed.");
            File.WriteAllText(path, Engine.Configuration(profile, "test-password"));
            return 0;
        }

        /// <summary>
        /// Reports whether the NDISRD service is running. A service that does not exist throws
        /// InvalidOperationException, and that counts as absent.
        /// </summary>
        private static bool HasDriver()
        {
            using (ServiceController controller = new ServiceController("NDISRD"))
            {
                try { return controller.Status == ServiceControllerStatus.Running; }
                catch (InvalidOperationException) { return false; }
                catch (Win32Exception) { return false; }
            }
        }

        /// <summary>
        /// Sets every control from busy, active, the selection and the list, so it must be called
        /// after any of these change. While routing is active the list stays usable, so check
        /// changes and per-app proxies can be edited for the next start. Proxy fields, adding,
        /// removing and driver install need the idle state.
        /// </summary>
        private void Refresh()
        {
            bool idle = !busy && !active;
            Control<StackPanel>("ProxyPanel").IsEnabled = idle;
            Control<Grid>("AppsPanel").IsEnabled = !busy;
            Control<Button>("AddApp").IsEnabled = idle;
            Control<Button>("EditAppProxy").IsEnabled = !busy && AppList.SelectedItem != null;
            Control<Button>("RemoveApp").IsEnabled = idle && AppList.SelectedItem != null;
            Control<StackPanel>("EmptyList").Visibility = apps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Counts only the checked entries. For example, 3 entries with one unchecked shows 2
            // of 3.
            Control<TextBlock>("AppCount").Text = "Через прокси при включении  " + apps.Count(app => app.Included) + " из " + apps.Count;
            Control<Button>("InstallDriver").Visibility = driverPresent ? Visibility.Collapsed : Visibility.Visible;
            Control<Button>("InstallDriver").IsEnabled = idle;
            Control<Button>("Toggle").IsEnabled = !busy;
            Control<Button>("BrowserSites").IsEnabled = !busy;
            Control<Button>("MeasureSpeed").IsEnabled = !busy;
            Control<Button>("Toggle").Content = active ? "Выключить маршрутизацию" : "Включить маршрутизацию";
            Control<TextBlock>("Status").Text = active ? "МАРШРУТИЗАЦИЯ ВКЛЮЧЕНА" : busy ? "ВЫПОЛНЯЕТСЯ" : "ВЫКЛЮЧЕНО";
            SolidColorBrush accent = new SolidColorBrush((Color)ColorConverter.ConvertFromString(active ? "#85F2DE" : "#A8BFFF"));
            Control<System.Windows.Shapes.Ellipse>("StatusDot").Fill = accent;
            Control<System.Windows.Shapes.Ellipse>("RouteNode").Fill = accent;
            Control<System.Windows.Shapes.Path>("RouteLine").Stroke = accent;
        }

        private void Say(string message, bool error = false)
        {
            TextBlock notice = Control<TextBlock>("Notice");
            notice.Text = message;
            notice.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(error ? "#A12C49" : "#43587E"));
        }

        /// <summary>
        /// Takes a snapshot of the form and the collections without the password or Secret; Save
        /// adds the Secret. Host and port are trimmed, but the user name is kept as typed. Proxies
        /// for paths that are no longer listed are dropped.
        /// </summary>
        private Profile ReadProfile()
        {
            return new Profile
            {
                Host = HostInput.Text.Trim(),
                Port = PortInput.Text.Trim(),
                User = UserInput.Text,
                Applications = apps.Select(app => app.Path).ToArray(),
                DisabledApplications = apps.Where(app => !app.Included).Select(app => app.Path).ToArray(),
                BrowserSitesEnabled = browserSitesEnabled,
                AppProxies = appProxies.Where(entry => apps.Any(app => string.Equals(app.Path, entry.Key, StringComparison.OrdinalIgnoreCase)))
                    .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase),
            };
        }

        /// <summary>
        /// Reads the profile and checks the main proxy fields, throwing with a user message on the
        /// first problem. A scheme or port in the host gives a host type other than Dns or IPv4, so
        /// it is rejected, and so is IPv6. A port such as "0080" is stored back as "80".
        /// </summary>
        private Profile ValidateProxy()
        {
            Profile profile = ReadProfile();
            string host = profile.Host;
            UriHostNameType hostType = Uri.CheckHostName(host);
            if (hostType != UriHostNameType.Dns && hostType != UriHostNameType.IPv4) throw new InvalidOperationException("Введите доменное имя или IPv4 прокси без схемы и порта.");
            int port;
            if (!int.TryParse(profile.Port, out port) || port < 1 || port > 65535) throw new InvalidOperationException("Введите порт от 1 до 65535.");
            profile.Port = port.ToString(CultureInfo.InvariantCulture);
            string password = PasswordInput.Password;
            // Login and password must be both present or both empty.
            if (string.IsNullOrEmpty(profile.User) != string.IsNullOrEmpty(password))
                throw new InvalidOperationException("Введите логин и пароль вместе или оставьте оба поля пустыми.");
            // Each field is limited to 255 bytes, the one-byte length field of SOCKS5
            // username/password authentication. Cyrillic letters take two UTF-8 bytes, so 128 of
            // them already fail.
            if (Encoding.UTF8.GetByteCount(profile.User ?? "") > 255 || Encoding.UTF8.GetByteCount(password) > 255)
                throw new InvalidOperationException("Логин и пароль SOCKS5 должны занимать до 255 байт каждый.");
            return profile;
        }

        /// <summary>
        /// Loads the saved profile into the form. Only drive-letter .exe paths are accepted.
        /// Disabled marks and proxies are loaded before the entries are added, so AddProgramEntry
        /// applies them. Any exception, such as bad JSON or a secret that cannot be unprotected,
        /// stops loading and turns saving off; whatever was already filled in stays.
        /// </summary>
        private void Restore()
        {
            if (!File.Exists(ProfileFile)) return;
            try
            {
                Profile profile = Json.Deserialize<Profile>(File.ReadAllText(ProfileFile));
                HostInput.Text = profile.Host ?? "";
                PortInput.Text = string.IsNullOrEmpty(profile.Port) ? "1080" : profile.Port;
                UserInput.Text = profile.User ?? "";
                PasswordInput.Password = Unprotect(profile.Secret);
                browserSitesEnabled = profile.BrowserSitesEnabled;
                if (profile.DisabledApplications != null)
                    disabledApps.UnionWith(profile.DisabledApplications.Where(IsExecutablePath));
                if (profile.AppProxies != null)
                    foreach (KeyValuePair<string, ProxySettings> entry in profile.AppProxies)
                        if (IsExecutablePath(entry.Key) && entry.Value != null) appProxies[entry.Key] = entry.Value;
                foreach (string path in (profile.Applications ?? new string[0]).Where(IsExecutablePath)) AddExecutable(path);
            }
            catch (Exception) { canSave = false; Say("Не удалось прочитать сохранённый профиль. Изменения доступны в текущем окне.", true); }
        }

        /// <summary>
        /// Throws when saving is turned off. The JSON is written to a uniquely named temporary file
        /// and then swapped in with File.Replace, or File.Move the first time, so profile.json is
        /// never left half written. The finally block removes the temporary file if the swap
        /// failed.
        /// </summary>
        private void Save()
        {
            if (!canSave) throw new InvalidOperationException("Сохранённый профиль повреждён.");
            Profile profile = ReadProfile();
            profile.Secret = Protect(PasswordInput.Password);
            Directory.CreateDirectory(DataDirectory);
            string temporaryFile = ProfileFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporaryFile, Json.Serialize(profile), new UTF8Encoding(false));
                if (File.Exists(ProfileFile)) File.Replace(temporaryFile, ProfileFile, null);
                else File.Move(temporaryFile, ProfileFile);
            }
            finally
            {
                if (File.Exists(temporaryFile)) File.Delete(temporaryFile);
            }
            // A running bridge is given the new upstream. If the settings fail validation, the
            // bridge keeps its previous upstream.
            if (browserBridge != null)
                try { ValidateSettings(profile, PasswordInput.Password); browserBridge.SetUpstream(profile, PasswordInput.Password); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Saves without throwing and reports failure in the notice. It does nothing at all while
        /// saving is turned off.
        /// </summary>
        private void SaveWithFeedback()
        {
            if (!canSave) return;
            try { Save(); }
            catch (Exception) { Say("Не удалось сохранить профиль Windows.", true); }
        }

        /// <summary>
        /// Accepts only absolute drive paths ending in .exe with at least one character of name.
        /// "C:\a.exe" (8 characters) passes, while "C:\.exe", UNC paths and relative paths fail.
        /// </summary>
        private static bool IsExecutablePath(string path)
        {
            return path != null && path.Length > 7 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\' &&
                   path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        private void AddApps()
        {
            OpenFileDialog picker = new OpenFileDialog
            {
                Title = "Выберите приложения для прокси",
                Filter = "Программы Windows (*.exe)|*.exe",
                Multiselect = true,
                CheckFileExists = true,
            };
            // Cancelling the picker leaves the list and the profile untouched.
            if (picker.ShowDialog(window) != true) return;
            foreach (string path in picker.FileNames.Where(IsExecutablePath)) AddExecutable(path);
            SaveWithFeedback();
            Refresh();
        }

        /// <summary>
        /// The program's own executable is never added. For a Codex desktop executable, its worker
        /// is added too, but only if the worker exists on disk.
        /// </summary>
        private void AddExecutable(string path)
        {
            if (string.Equals(path, Assembly.GetExecutingAssembly().Location, StringComparison.OrdinalIgnoreCase)) return;
            AddProgramEntry(path);
            string worker = CodexWorker(path);
            if (worker != null && File.Exists(worker)) AddProgramEntry(worker);
        }

        /// <summary>
        /// Adds one entry unless the path is already listed, ignoring case. A new member of a Codex
        /// package takes the proxy instance of any listed member of that package, and is unchecked
        /// if any member is unchecked. While browser site rules are on, chrome.exe always starts
        /// unchecked. The route mark shows whether a custom proxy applies.
        /// </summary>
        private void AddProgramEntry(string path)
        {
            if (apps.Any(app => string.Equals(app.Path, path, StringComparison.OrdinalIgnoreCase))) return;
            string package = Engine.CodexPackage(path);
            if (package != null && !appProxies.ContainsKey(path))
            {
                KeyValuePair<string, ProxySettings> shared = appProxies.FirstOrDefault(pair => string.Equals(Engine.CodexPackage(pair.Key), package, StringComparison.OrdinalIgnoreCase));
                if (shared.Value != null) appProxies[path] = shared.Value;
            }
            ProgramEntry entry = new ProgramEntry(path);
            if (package != null && disabledApps.Any(disabled => string.Equals(Engine.CodexPackage(disabled), package, StringComparison.OrdinalIgnoreCase)))
                disabledApps.Add(path);
            if (browserSitesEnabled && IsChrome(path)) disabledApps.Add(path);
            entry.SetIncluded(!disabledApps.Contains(path));
            entry.SetRoute(appProxies.ContainsKey(path));
            apps.Add(entry);
        }

        /// <summary>
        /// Maps ...\OpenAI.Codex_*\app\Codex.exe, or ChatGPT.exe in the same place, to
        /// ...\app\resources\codex.exe. Any other file name or folder layout returns null. The
        /// worker itself returns null: its name matches Codex.exe when case is ignored, but its
        /// folder is resources, not app.
        /// </summary>
        internal static string CodexWorker(string path)
        {
            string fileName = Path.GetFileName(path);
            if (!string.Equals(fileName, "Codex.exe", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(fileName, "ChatGPT.exe", StringComparison.OrdinalIgnoreCase)) return null;
            DirectoryInfo app = new DirectoryInfo(Path.GetDirectoryName(path));
            if (!string.Equals(app.Name, "app", StringComparison.OrdinalIgnoreCase) ||
                app.Parent == null || !app.Parent.Name.StartsWith("OpenAI.Codex_", StringComparison.OrdinalIgnoreCase)) return null;
            return Path.Combine(app.FullName, "resources", "codex.exe");
        }

        /// <summary>
        /// Runs after the CheckBox has already toggled, so IsChecked holds the new state. The
        /// change is applied to the whole Codex group and saved with Save rather than
        /// SaveWithFeedback, so a failed or disabled save restores each member's previous state.
        /// Checking chrome.exe while site rules are on is undone at once.
        /// </summary>
        private void ChangeAppSelection(object sender, RoutedEventArgs args)
        {
            CheckBox checkbox = args.OriginalSource as CheckBox;
            ProgramEntry app = checkbox == null ? null : checkbox.DataContext as ProgramEntry;
            if (app == null || busy) return;
            AppList.SelectedItem = app;
            ProgramEntry[] group = AppGroup(app);
            bool[] previous = group.Select(entry => entry.Included).ToArray();
            bool included = checkbox.IsChecked == true;
            if (included && browserSitesEnabled && IsChrome(app.Path))
            {
                app.SetIncluded(false);
                Say("Chrome использует правила сайтов. Отключите их перед проксированием всего браузера.", true);
                return;
            }
            foreach (ProgramEntry entry in group) SetAppIncluded(entry, included);
            try
            {
                Save();
                // A running engine keeps its old routes, so the user is told to restart routing.
                if (active) Say("Выбор сохранён. Выключите и снова включите маршрутизацию, чтобы применить его.");
            }
            catch (Exception)
            {
                for (int index = 0; index < group.Length; index++) SetAppIncluded(group[index], previous[index]);
                Say("Не удалось сохранить выбор приложений.", true);
            }
            Refresh();
        }

        private void SetAppIncluded(ProgramEntry app, bool included)
        {
            if (included) disabledApps.Remove(app.Path); else disabledApps.Add(app.Path);
            app.SetIncluded(included);
        }

        /// <summary>
        /// Returns the selected entry plus every listed entry from the same Codex package. For any
        /// other executable, the array holds the selected entry alone.
        /// </summary>
        private ProgramEntry[] AppGroup(ProgramEntry selected)
        {
            string package = Engine.CodexPackage(selected.Path);
            return apps.Where(app => app == selected || package != null && string.Equals(Engine.CodexPackage(app.Path), package, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        private static bool IsChrome(string path)
        {
            return string.Equals(Path.GetFileName(path), "chrome.exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the site store on first use and then keeps reusing it.
        /// </summary>
        private BrowserSiteStore BrowserStore()
        {
            if (browserStore == null) browserStore = new BrowserSiteStore(DataDirectory);
            return browserStore;
        }

        /// <summary>
        /// Validates the main proxy and refuses while chrome.exe is checked or routed by the
        /// running engine. Otherwise it starts the bridge on local port 49271, or points an
        /// existing bridge at the current upstream.
        /// </summary>
        private void StartBrowserBridge()
        {
            Profile profile = ValidateProxy();
            if ((active && activeChromeRouted) || profile.EnabledApplications().Any(IsChrome))
                throw new InvalidOperationException("Снимите галочку Chrome в списке приложений. Если маршрутизация включена, примените выбор её перезапуском.");
            if (browserBridge == null) browserBridge = new BrowserBridge(BrowserStore(), profile, PasswordInput.Password, 49271);
            else browserBridge.SetUpstream(profile, PasswordInput.Password);
        }

        /// <summary>
        /// Swallows the failures the bridge start can raise, so the timer simply tries again on its
        /// next tick.
        /// </summary>
        private void TryStartBrowserBridge()
        {
            try { StartBrowserBridge(); }
            catch (IOException) { }
            catch (InvalidOperationException) { }
            catch (SocketException) { }
            catch (CryptographicException) { }
        }

        private void StopBrowserBridge()
        {
            if (browserBridge == null) return;
            browserBridge.Dispose();
            browserBridge = null;
        }

        /// <summary>
        /// Opens the browser sites dialog. Load errors go to the main notice, and errors inside the
        /// dialog go to its Error text.
        /// </summary>
        private void ShowBrowserSites()
        {
            try
            {
                BrowserSiteStore store = BrowserStore();
                Window dialog = (Window)XamlReader.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream("BrowserSites.xaml"));
                dialog.Owner = window;
                CheckBox enabled = (CheckBox)dialog.FindName("Enabled");
                TextBlock status = (TextBlock)dialog.FindName("Status");
                TextBlock error = (TextBlock)dialog.FindName("Error");
                enabled.IsChecked = browserSitesEnabled;
                // The domain count is read from the store once, when the dialog opens.
                status.Text = browserBridge == null ? "Подключение расширения сейчас недоступно." : "Готово к подключению. Доменов в списке: " + store.Domains.Length + ".";
                ((Button)dialog.FindName("Copy")).Click += delegate
                {
                    // The clipboard can be held by another process, which shows up as
                    // ExternalException.
                    try { Clipboard.SetText(store.Key); status.Text = "Код скопирован."; }
                    catch (ExternalException) { error.Text = "Не удалось скопировать код. Повторите."; error.Visibility = Visibility.Visible; }
                };
                ((Button)dialog.FindName("Folder")).Click += delegate
                {
                    // Looks for the extension folder next to the executable and opens it in the
                    // shell.
                    string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELTEREL Sites");
                    if (Directory.Exists(folder)) Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
                    else { error.Text = "Папка расширения рядом с приложением не найдена."; error.Visibility = Visibility.Visible; }
                };
                ((Button)dialog.FindName("Save")).Click += delegate
                {
                    // The bridge is started before saving, so a busy port fails before the setting
                    // is stored. On failure the previous setting comes back, and a bridge that was
                    // just started is stopped only if the feature was previously off.
                    bool previousSetting = browserSitesEnabled;
                    try
                    {
                        browserSitesEnabled = enabled.IsChecked == true;
                        if (browserSitesEnabled) StartBrowserBridge();
                        Save();
                        if (!browserSitesEnabled) StopBrowserBridge();
                        dialog.DialogResult = true;
                    }
                    catch (Exception exception)
                    {
                        browserSitesEnabled = previousSetting;
                        if (!previousSetting) StopBrowserBridge();
                        error.Text = exception is SocketException ? "Порт 49271 занят. Закройте другое окно WELTEREL DESCTOP и повторите." : exception.Message;
                        error.Visibility = Visibility.Visible;
                    }
                };
                dialog.ShowDialog();
            }
            catch (Exception error) { Say(error.Message, true); }
        }

        /// <summary>
        /// Edits the custom proxy of the selected entry. Choosing the default removes the custom
        /// proxy for the whole group. If the stored secret cannot be unprotected, the password
        /// field stays empty and the user is asked to type it again.
        /// </summary>
        private void EditAppProxy()
        {
            ProgramEntry selected = AppList.SelectedItem as ProgramEntry;
            if (selected == null || busy) return;
            Window dialog = (Window)XamlReader.Load(Assembly.GetExecutingAssembly().GetManifestResourceStream("AppProxy.xaml"));
            dialog.Owner = window;
            ((TextBlock)dialog.FindName("AppName")).Text = selected.Name;
            TextBlock path = (TextBlock)dialog.FindName("AppPath");
            path.Text = selected.Path;
            path.ToolTip = selected.Path;
            RadioButton custom = (RadioButton)dialog.FindName("UseCustom");
            RadioButton standard = (RadioButton)dialog.FindName("UseDefault");
            StackPanel fields = (StackPanel)dialog.FindName("CustomFields");
            TextBox host = (TextBox)dialog.FindName("CustomHost");
            TextBox port = (TextBox)dialog.FindName("CustomPort");
            TextBox user = (TextBox)dialog.FindName("CustomUser");
            PasswordBox secret = (PasswordBox)dialog.FindName("CustomPassword");
            TextBlock error = (TextBlock)dialog.FindName("Error");
            ProxySettings current;
            appProxies.TryGetValue(selected.Path, out current);
            standard.IsChecked = current == null;
            custom.IsChecked = current != null;
            fields.IsEnabled = custom.IsChecked == true;
            custom.Checked += delegate { fields.IsEnabled = true; host.Focus(); };
            standard.Checked += delegate { fields.IsEnabled = false; };
            host.Text = current == null ? "" : current.Host ?? "";
            port.Text = current == null ? "1080" : current.Port ?? "1080";
            user.Text = current == null ? "" : current.User ?? "";
            if (current != null)
            {
                try { secret.Password = Unprotect(current.Secret); }
                catch (Exception) { error.Text = "Введите пароль заново."; error.Visibility = Visibility.Visible; }
            }
            ((Button)dialog.FindName("SaveProxy")).Click += delegate
            {
                try
                {
                    ProxySettings settings = null;
                    // Custom settings are validated with the typed password before it is
                    // protected. When the default is chosen, settings stays null, which removes
                    // the override.
                    if (custom.IsChecked == true)
                    {
                        settings = new ProxySettings { Host = host.Text.Trim(), Port = port.Text.Trim(), User = user.Text };
                        ValidateSettings(settings, secret.Password);
                        settings.Secret = Protect(secret.Password);
                    }
                    SaveAppProxy(selected, settings);
                    dialog.DialogResult = true;
                }
                catch (Exception exception) { error.Text = exception.Message; error.Visibility = Visibility.Visible; }
            };
            if (dialog.ShowDialog() == true) Say(active ? "Прокси сохранён. Выключите и снова включите маршрутизацию, чтобы применить его." : "Прокси для " + selected.Name + " сохранён.");
        }

        /// <summary>
        /// Gives the same settings instance to every member of the group. If Save fails, the
        /// earlier dictionary is restored and an InvalidOperationException is thrown for the dialog
        /// to show. Route marks change only after a successful save.
        /// </summary>
        private void SaveAppProxy(ProgramEntry selected, ProxySettings settings)
        {
            ProgramEntry[] group = AppGroup(selected);
            Dictionary<string, ProxySettings> previous = new Dictionary<string, ProxySettings>(appProxies, StringComparer.OrdinalIgnoreCase);
            foreach (ProgramEntry app in group)
            {
                if (settings == null) appProxies.Remove(app.Path);
                else appProxies[app.Path] = settings;
            }
            try { Save(); }
            catch
            {
                appProxies.Clear();
                foreach (KeyValuePair<string, ProxySettings> entry in previous) appProxies.Add(entry.Key, entry.Value);
                throw new InvalidOperationException("Не удалось сохранить настройки прокси.");
            }
            foreach (ProgramEntry app in group) app.SetRoute(settings != null);
        }

        /// <summary>
        /// Tests the main proxy against a TCP target, or, for checkCodex, the first Codex entry's
        /// custom proxy if one exists, else the main one. Validation happens before busy is set, so
        /// bad input only shows an error. The profile is saved only after a successful probe.
        /// </summary>
        private async Task RunProxyTest(bool checkCodex)
        {
            try
            {
                Profile profile = ReadProfile();
                string password = PasswordInput.Password;
                if (checkCodex)
                {
                    ProxySettings settings = apps.Where(app => Engine.CodexPackage(app.Path) != null && appProxies.ContainsKey(app.Path))
                        .Select(app => appProxies[app.Path]).FirstOrDefault();
                    if (settings != null) { profile.Host = settings.Host; profile.Port = settings.Port; profile.User = settings.User; password = Unprotect(settings.Secret); }
                }
                ValidateSettings(profile, password);
                busy = true;
                Say(checkCodex ? "Проверяем HTTPS до chatgpt.com через этот SOCKS5…" : "Проверяем SOCKS5-соединение с example.com…");
                Refresh();
                if (checkCodex)
                {
                    int status = await Task.Run(() => SocksProbe.CheckCodex(profile, password));
                    // A request without a token should get HTTP 401, so 401 means the address was
                    // reached. 403 means access was denied, and any status of 400 or more is shown
                    // as an error.
                    if (status == 401) Say("Адрес Codex доступен через SOCKS5. Получен ожидаемый HTTP 401 на запрос без токена.");
                    else if (status == 403) Say("Адрес Codex вернул HTTP 403 через этот SOCKS5. Доступ отклонён.", true);
                    else Say("Адрес Codex ответил через SOCKS5. HTTP " + status + ".", status >= 400);
                }
                else
                {
                    await Task.Run(() => SocksProbe.Check(profile, password));
                    Say("Прокси принял авторизацию и открыл тестовое TCP-соединение.");
                }
                SaveWithFeedback();
            }
            catch (Exception error) { Say(error.Message, true); }
            finally { busy = false; Refresh(); }
        }

        /// <summary>
        /// Used both for the final result and as the progress callback. A null value shows a dash.
        /// Because the Progress object is created on the UI thread, updates from Task.Run reach
        /// these controls through the dispatcher.
        /// </summary>
        private void ShowSpeed(SpeedReading reading)
        {
            Control<TextBlock>("LatencyValue").Text = Reading(reading.Latency, "мс", "0");
            Control<TextBlock>("DownloadValue").Text = Reading(reading.Download, "Мбит/с", "0.##");
            Control<TextBlock>("UploadValue").Text = Reading(reading.Upload, "Мбит/с", "0.##");
        }

        /// <summary>
        /// Formats with the current culture, so 12.345 with "0.##" shows as 12.35 or 12,35
        /// depending on that culture.
        /// </summary>
        private static string Reading(double? number, string unit, string format)
        {
            return number.HasValue ? number.Value.ToString(format) + " " + unit : "—";
        }

        private void SaySpeed(string message, bool error = false)
        {
            TextBlock notice = Control<TextBlock>("SpeedNotice");
            notice.Text = message;
            notice.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(error ? "#A12C49" : "#43587E"));
            notice.Visibility = Visibility.Visible;
            notice.BringIntoView();
        }

        /// <summary>
        /// Blanks the readings, runs the test in the background and shows each partial reading as
        /// it arrives. Messages from InvalidOperationException, from validation or the test, are
        /// shown as they are. For other failures a general message is shown, and only an
        /// IOException adds its own text.
        /// </summary>
        private async Task MeasureSpeed()
        {
            if (busy) return;
            Button measure = Control<Button>("MeasureSpeed");
            try
            {
                Profile profile = ValidateProxy();
                string password = PasswordInput.Password;
                busy = true;
                measure.Content = "Замер…";
                ShowSpeed(new SpeedReading(null, null, null));
                SaySpeed("Измеряем задержку и скорость до Cloudflare через настроенный SOCKS5…");
                Refresh();
                Progress<SpeedReading> progress = new Progress<SpeedReading>(ShowSpeed);
                SpeedReading reading = await Task.Run(() => SpeedTest.Run(profile, password, progress));
                ShowSpeed(reading);
                SaySpeed("Замер завершён. Пинг показывает задержку HTTPS до Cloudflare через прокси.");
                SaveWithFeedback();
            }
            catch (InvalidOperationException error) { SaySpeed(error.Message, true); }
            catch (Exception error) { SaySpeed("Замер прервался. Проверьте подключение к SOCKS5 и Cloudflare. " + (error is IOException ? error.Message : "соединение не завершилось."), true); }
            finally
            {
                busy = false;
                measure.Content = "Измерить";
                Refresh();
            }
        }

        /// <summary>
        /// Turning routing off just disposes the engine. Turning it on checks that at least one
        /// entry is checked and exists on disk, and that the driver is running. Routes are planned
        /// in this window, so planning errors show here before any relaunch. Without elevation, the
        /// profile must save so the elevated copy reads the same settings; then the program
        /// relaunches with runas and this window closes.
        /// </summary>
        private async Task Toggle()
        {
            if (busy) return;
            if (active)
            {
                active = false;
                activeChromeRouted = false;
                engine.Dispose();
                Say(DirectNote);
                Refresh();
                return;
            }
            try
            {
                Profile profile = ReadProfile();
                if (apps.Count == 0) throw new InvalidOperationException("Добавьте хотя бы одно приложение.");
                if (!apps.Any(app => app.Included)) throw new InvalidOperationException("Отметьте хотя бы одно приложение для маршрутизации.");
                ProgramEntry missingApp = apps.FirstOrDefault(app => app.Included && !File.Exists(app.Path));
                if (missingApp != null) throw new InvalidOperationException("Файл " + missingApp.Name + " перемещён или удалён. Обновите список.");
                driverPresent = HasDriver();
                if (!driverPresent) throw new InvalidOperationException("Сначала установите сетевой компонент кнопкой внизу.");
                ProxyRoute[] routes = Engine.PlanRoutes(profile, PasswordInput.Password);
                if (!elevated)
                {
                    Save();
                    using (Process elevatedCopy = Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--enable") { Verb = "runas", UseShellExecute = true }))
                    {
                        if (elevatedCopy == null) throw new InvalidOperationException("Не удалось запустить окно с правами администратора.");
                    }
                    restarting = true;
                    window.Close();
                    return;
                }
                SaveWithFeedback();
                busy = true;
                Say("Включаем маршрутизацию. Windows может запросить доступ к сети…");
                Refresh();
                await Task.Run(() => engine.Start(routes));
                // Recorded after a successful start, so StartBrowserBridge can refuse while
                // chrome.exe traffic goes through the engine.
                activeChromeRouted = profile.EnabledApplications().Any(IsChrome);
                active = true;
                Say(HasLoopbackSystemProxy() ? "Маршрутизация включена. Сейчас Windows использует локальный прокси. Для отдельного теста отключите его и перезапустите выбранные приложения." : "Маршрутизация включена. Перезапустите выбранные приложения для новых соединений.");
            }
            catch (Win32Exception error)
            {
                engine.Dispose();
                // Native error 1223 is shown as a request to confirm the Windows prompt; other
                // Win32 errors show their message.
                Say(error.NativeErrorCode == 1223 ? "Подтвердите запрос Windows, чтобы включить маршрутизацию." : error.Message, true);
            }
            catch (Exception error)
            {
                engine.Dispose();
                Say(error.Message, true);
            }
            finally
            {
                busy = false;
                Refresh();
            }
        }

        private static bool HasLoopbackSystemProxy()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                if (key == null || !Equals(key.GetValue("ProxyEnable"), 1)) return false;
                string value = key.GetValue("ProxyServer") as string;
                return value != null && Regex.IsMatch(value, @"(?:^|[=;/])(?:127\.\d{1,3}\.\d{1,3}\.\d{1,3}|localhost|\[::1\])(?=[:;/]|$)", RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// Asks for confirmation, runs the installer in the background and checks the service again
        /// afterwards. Codes 3010 and 1641 lead to a reboot message, 1602 to a cancel message, any
        /// other nonzero code is shown as an error, and 0 reports readiness based on whether the
        /// service now runs.
        /// </summary>
        private async Task Install()
        {
            if (busy) return;
            if (MessageBox.Show(window, "Windows Packet Filter нужен для перехвата подключений выбранных приложений. При установке Windows может кратковременно переподключить сеть. Продолжить?", Title, MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
            busy = true;
            Say("Установка сетевого компонента. Подтвердите запрос Windows.");
            Refresh();
            try
            {
                int code = await Task.Run(() => Engine.InstallDriver(DataDirectory));
                driverPresent = HasDriver();
                if (code == 3010 || code == 1641) Say("Установка завершена. Перезагрузите Windows.");
                else if (code == 1602) Say("Установка отменена.");
                else if (code != 0) Say("Windows Installer вернул код " + code + ".", true);
                else Say(driverPresent ? "Сетевой компонент готов. Теперь включите маршрутизацию." : "Драйвер установлен. Если он ещё не активен, перезагрузите Windows.");
            }
            catch (Win32Exception error) { Say(error.NativeErrorCode == 1223 ? "Установка отменена." : error.Message, error.NativeErrorCode != 1223); }
            catch (Exception error) { Say(error.Message, true); }
            finally { busy = false; Refresh(); }
        }
    }
}
