/*
 * Shared static helpers for pages: brushes looked up from application resources, message boxes
 * parented to the page's own window, a confirmation dialog that needs a typed word, an Explorer
 * reveal and a coloured status line. Each dialog helper finds its parent through Owner.
 * OfferElevate does nothing until the window assigns the Elevate delegate.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Belrerex.SupportTool.Core;

namespace Belrerex.SupportTool.Pages
{
    // Small shared helpers for the pages.
    public static class Ui
    {
        // Pages don't know about the window, so the window registers how to restart elevated.
        public static Action<string> Elevate;

        /// <summary>
        /// FindResource throws when the key is missing, and the cast fails if the resource is not a
        /// Brush.
        /// </summary>
        public static System.Windows.Media.Brush B(string key)
        {
            return (System.Windows.Media.Brush)Application.Current.FindResource(key);
        }

        /// <summary>
        /// Falls back to the main window when from is null or not yet inside a window.
        /// </summary>
        static Window Owner(DependencyObject from)
        {
            if (from != null)
            {
                var w = Window.GetWindow(from);
                if (w != null) return w;
            }
            return Application.Current.MainWindow;
        }

        public static void Info(DependencyObject from, string text)
        {
            MessageBox.Show(Owner(from), text, "JalleRen", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void Problem(DependencyObject from, string text)
        {
            MessageBox.Show(Owner(from), text, "JalleRen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// The default result is No, so pressing Enter declines.
        /// </summary>
        public static bool Confirm(DependencyObject from, string text)
        {
            return MessageBox.Show(Owner(from), text, "JalleRen",
                MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        // Offer a restart with more rights when the page found it lacks them
        public static void OfferElevate(DependencyObject from, string page)
        {
            // Returns silently when no window has registered a restart handler.
            if (Elevate == null) return;
            if (Confirm(from, "This needs administrator rights.\n\nRestart the Support Tool as administrator now? Windows will ask for permission."))
                Elevate(page);
        }

        // Destructive spots ask with a dialog-box prompt: they must type a word.
        public static bool AskTyped(DependencyObject from, string title, string text, string word, string buttonText)
        {
            // Built in code and centered on the calling page's window, with its height following
            // the content.
            var win = new Window
            {
                Title = title, Owner = Owner(from), Width = 480,
                SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = B("Paper"), ShowInTaskbar = false
            };

            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock
            {
                Text = title, FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("Serif"),
                FontSize = 20, Foreground = B("Ink"), Margin = new Thickness(0, 0, 0, 10)
            });
            panel.Children.Add(new TextBlock
            {
                Text = text, Foreground = B("InkSoft"), FontSize = 14, TextWrapping = TextWrapping.Wrap
            });
            // Upper casing converts what the user types, so the required word must be in capitals:
            // a word "DELETE" accepts typed "delete", but a word "Delete" could never match.
            var box = new TextBox
            {
                Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(8, 6, 8, 6),
                FontSize = 15, CharacterCasing = CharacterCasing.Upper
            };
            panel.Children.Add(box);

            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            // IsCancel lets Escape close the dialog with no true result.
            var cancel = new Button { Content = "Cancel", Style = (Style)Application.Current.FindResource("Ghost"), IsCancel = true, Margin = new Thickness(0, 0, 10, 0) };
            // Starts disabled and is enabled only while the box matches the word.
            var go = new Button { Content = buttonText, Style = (Style)Application.Current.FindResource("Danger"), IsEnabled = false };
            // The comparison is exact after trimming, so " DELETE " matches "DELETE".
            box.TextChanged += (s, a) => { go.IsEnabled = box.Text.Trim() == word; };
            // Setting DialogResult closes the window and makes ShowDialog return true.
            go.Click += (s, a) => { win.DialogResult = true; };
            row.Children.Add(cancel);
            row.Children.Add(go);
            panel.Children.Add(row);

            win.Content = panel;
            // Focus is set on Loaded, when the box exists in the visual tree and can take it.
            win.Loaded += (s, a) => box.Focus();
            // Closing with the title bar button or Cancel gives false or null, both of which count
            // as not confirmed.
            return win.ShowDialog() == true;
        }

        // Open Explorer with a file selected
        public static void ShowInFolder(string path)
        {
            try
            {
                // The path is quoted so folders with spaces still select the right file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe", Arguments = "/select,\"" + path + "\"", UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure is only logged; the caller gets no error.
                Log.Write("show in folder failed: " + ex.Message);
            }
        }

        public static void Say(System.Windows.Controls.TextBlock box, string text, bool good)
        {
            box.Text = text;
            // The colour is set even for empty text, which is simply hidden.
            box.Foreground = B(good ? "Good" : "Bad");
            box.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
