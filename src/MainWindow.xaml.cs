/*
 * Builds the main window's navigation in two sections and shows one page at a time; each page is
 * created on first use and kept. Sections sets the order, titles and labels, and only keys that
 * have a factory get a button. Show creates or fetches the page, marks its button in bold and
 * calls the page's Activate through reflection. The language button rebuilds the navigation and
 * calls ApplyLanguage on every page created so far. Elevate restarts the tool as administrator on
 * a chosen page, giving up the single-instance hold first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrerex.SupportTool.Core;
using Belrerex.SupportTool.Pages;

namespace Belrerex.SupportTool
{
    public partial class MainWindow : Window
    {
        // The navigation: section key and English title, then its pages (key, English label).
        static readonly Tuple<string, string, string[][]>[] Sections =
        {
            Tuple.Create("nav.section.belrerex", "BELREREX", new[] {
                new[] { "health", "Connection check" }, new[] { "cadoctor", "CA & Tally Doctor" }, new[] { "vault", "Tally Backup Vault" },
                new[] { "suite", "DREAM Apps & Meet" }, new[] { "fix", "Fix problems" }, new[] { "connector", "Connector" } }),
            Tuple.Create("nav.section.pc", "THIS COMPUTER", new[] {
                new[] { "clean", "Clean up" }, new[] { "disk", "Disk space" }, new[] { "startup", "Startup apps" },
                new[] { "programs", "Remove programs" }, new[] { "privacy", "Browser privacy" },
                new[] { "recovery", "Recover deleted files" }, new[] { "shred", "File shredder" } }),
        };

        // The pages that exist, each created once, on first use.
        readonly Dictionary<string, Func<UserControl>> _factories = new Dictionary<string, Func<UserControl>>
        {
            { "health", () => new HealthPage() }, { "fix", () => new FixPage() }, { "connector", () => new ConnectorPage() },
            { "clean", () => new CleanPage() }, { "cadoctor", () => new CaDoctorPage() }, { "vault", () => new TallyVaultPage() }, { "suite", () => new DreamSuitePage { TriggerSelfUpdate = SelfUpdate } },
            { "disk", () => new DiskPage() }, { "startup", () => new StartupPage() }, { "programs", () => new ProgramsPage() },
            { "privacy", () => new PrivacyPage() }, { "recovery", () => new RecoveryPage() }, { "shred", () => new ShredPage() },
        };
        /// <summary>
        /// Caches pages made by _factories, so returning to a page keeps its state.
        /// </summary>
        readonly Dictionary<string, UserControl> _pages = new Dictionary<string, UserControl>();
        readonly Dictionary<string, Button> _navButtons = new Dictionary<string, Button>();
        /// <summary>
        /// The key of the page on show, used to bold its button.
        /// </summary>
        string _current;

        public MainWindow()
        {
            InitializeComponent();
            // Set before any page exists, so a page can ask for a restart as administrator as soon
            // as it is shown.
            Ui.Elevate = Elevate;
            BuildNav();
            // Uses AppPaths.StartPage when it names a page with a factory. Otherwise it takes the
            // first navigation entry that has one, which in the current tables is "health".
            string start = AppPaths.StartPage != null && _factories.ContainsKey(AppPaths.StartPage) ? AppPaths.StartPage
                : Sections.SelectMany(s => s.Item3).Select(p => p[0]).First(_factories.ContainsKey);
            Show(start);
            // The daily vault snapshot runs in the background; a failure is only logged.
            Task.Run(() => TallyVault.BackUpIfDue());
        }

        /// <summary>The tool's own update: the download the server lists for it, else the apps page.</summary>
        static void SelfUpdate()
        {
            // Runs off the UI thread. The listed download is opened only when IsTrustedUrl accepts
            // it; otherwise the apps page is opened.
            Task.Run(() =>
            {
                var self = DreamSuite.ScanApps().FirstOrDefault(a => a.Key == "support_tool");
                WinTools.OpenUrl(self != null && DreamSuite.IsTrustedUrl(self.DownloadUrl) ? self.DownloadUrl : "https://belrerex.example/apps/");
            });
        }

        void BuildNav()
        {
            // Clearing first lets the language toggle rebuild the whole list in place, and
            // MarkCurrent at the end bolds the page on show again.
            Nav.Children.Clear();
            _navButtons.Clear();
            foreach (var section in Sections)
            {
                Nav.Children.Add(new TextBlock
                {
                    Text = Strings.T(section.Item1, section.Item2), FontSize = 11, Opacity = 0.7,
                    Foreground = Ui.B("InkSoft"), Margin = new Thickness(8, 12, 0, 4)
                });
                foreach (var p in section.Item3.Where(p => _factories.ContainsKey(p[0])))
                {
                    var b = new Button
                    {
                        Content = Strings.T("nav." + p[0], p[1]), Tag = p[0], Style = (Style)FindResource("Ghost"),
                        HorizontalContentAlignment = HorizontalAlignment.Left, BorderThickness = new Thickness(0), Margin = new Thickness(0, 1, 0, 1)
                    };
                    b.Click += (s, a) => Show((string)((Button)s).Tag);
                    _navButtons[p[0]] = b;
                    Nav.Children.Add(b);
                }
            }
            // The button offers the other language: in Hindi mode it shows English, otherwise
            // Hindi.
            BtnLanguage.Content = Strings.IsHindi ? Strings.T("lang.toggle.hi", "English / EN") : Strings.T("lang.toggle.en", "हिंदी / HI");
            MarkCurrent();
        }

        void MarkCurrent()
        {
            foreach (var kv in _navButtons) kv.Value.FontWeight = kv.Key == _current ? FontWeights.SemiBold : FontWeights.Normal;
        }

        void Show(string name)
        {
            UserControl page;
            // A page is built only on its first show. An unknown name throws from the factory
            // lookup, but buttons and the start page only ever pass known keys.
            if (!_pages.TryGetValue(name, out page)) _pages[name] = page = _factories[name]();
            _current = name;
            PageHost.Content = page;
            MarkCurrent();
            Call(page, "Activate");
        }

        // The pages share no base class: each has Activate(), and some ApplyLanguage().
        static void Call(UserControl page, string method)
        {
            // Looks up a public method with no parameters by name; a page without such a method is
            // skipped silently.
            var m = page.GetType().GetMethod(method, Type.EmptyTypes);
            if (m != null) m.Invoke(page, null);
        }

        void BtnLanguage_Click(object sender, RoutedEventArgs e)
        {
            Strings.Toggle();
            BuildNav();
            // Only pages already created get ApplyLanguage.
            foreach (var page in _pages.Values) Call(page, "ApplyLanguage");
        }

        // Restart as administrator on the named page, still working on this user's profile.
        void Elevate(string page)
        {
            string exe;
            using (var me = Process.GetCurrentProcess()) exe = me.MainModule.FileName;
            // The profile path is quoted so a path with spaces arrives as one argument.
            var psi = new ProcessStartInfo(exe, "--page " + page + " --profile \"" + AppPaths.UserProfile + "\"") { UseShellExecute = true, Verb = "runas" };
            // The single-instance hold is released before launching so the elevated copy can
            // start. This copy closes once the launch succeeds, and takes the hold back if the
            // launch throws Win32Exception.
            App.ReleaseSingleInstance();
            try
            {
                Process.Start(psi).Dispose();
                Close();
            }
            catch (Win32Exception ex)
            {
                // The user said no to Windows' prompt: this copy keeps running.
                Log.Write("elevate declined: " + ex.Message);
                App.ReacquireSingleInstance();
            }
        }
    }
}
