/*
 * Shows the apps set to start with Windows and lets each one be switched on or off. Activate reads
 * the entries on a worker thread, binds them, sets the banners and fills the summary. A toggle
 * calls StartupOps.SetEnabled on the UI thread and then refreshes the summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Belrerex.SupportTool.Core;

namespace Belrerex.SupportTool.Pages
{
    public partial class StartupPage : UserControl
    {
        /// <summary>
        /// Starts empty and is replaced on each Activate.
        /// </summary>
        private List<StartupEntry> _entries = new List<StartupEntry>();

        public StartupPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Unlike the shred page, this reloads the entries on every call.
        /// </summary>
        public async void Activate()
        {
            Busy.Visibility = Visibility.Visible;
            Message.Visibility = Visibility.Collapsed;
            try
            {
                _entries = await Task.Run(() => StartupOps.List());
                Rows.ItemsSource = _entries;

                // Shown when at least one entry needs admin rights to change.
                AdminBanner.Visibility = _entries.Any(e => e.NeedsAdmin) ? Visibility.Visible : Visibility.Collapsed;
                ForeignBanner.Visibility = AppPaths.IsForeignProfile ? Visibility.Visible : Visibility.Collapsed;
                UpdateSummary();
            }
            catch (Exception ex)
            {
                Log.Write("startup list failed: " + ex);
                Ui.Say(Message, "The list of startup apps could not be read: " + ex.Message, false);
            }
            finally
            {
                Busy.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateSummary()
        {
            // With 5 entries and 3 enabled: "3 apps start with Windows, 2 turned off."
            int on = _entries.Count(e => e.Enabled);
            Summary.Text = _entries.Count == 0
                ? "No startup apps were found."
                : on + " app" + (on == 1 ? "" : "s") + " start with Windows"
                  + (_entries.Count - on > 0 ? ", " + (_entries.Count - on) + " turned off." : ".");
        }

        private void Toggle_Click(object sender, RoutedEventArgs e)
        {
            StartupEntry entry = (sender as FrameworkElement)?.DataContext as StartupEntry;
            if (entry == null) return;
            try
            {
                // The target state comes from the entry's current flag; the summary reflects the
                // change only if SetEnabled updates Enabled.
                bool enable = !entry.Enabled;
                StartupOps.SetEnabled(entry, enable);
                Ui.Say(Message, enable
                    ? "\"" + entry.Name + "\" will start with Windows again."
                    : "\"" + entry.Name + "\" will no longer start with Windows. It is still installed.", true);
                UpdateSummary();
            }
            catch (Exception ex)
            {
                Log.Write("startup toggle failed: " + ex.Message);
                Ui.Say(Message, ex.Message, false);
            }
        }

        private void BtnElevate_Click(object sender, RoutedEventArgs e)
        {
            // Ui.Elevate is an optional callback; nothing happens when it is unset.
            if (Ui.Elevate != null) Ui.Elevate("startup");
        }
    }
}
