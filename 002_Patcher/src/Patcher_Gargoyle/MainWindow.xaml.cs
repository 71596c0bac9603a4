/*
 * Runs the launcher's single frameless window. The constructor fills in the labels. When the
 * window has loaded, it either shows the install panel or starts the file check through
 * Start.Patchlist_Thread. The install buttons pass a folder to Install.To, and on success they
 * return to the status panel and start the same check. Worker code reaches the window through the
 * static WPF field, and it must wrap calls to SetStatus, SetProgress, SetStats, SetHint and
 * SetStartEnabled in Ui because those touch controls. Patched decides what Start does: launch the
 * game and exit, or disable itself and check again.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Patcher_Gargoyle
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set once in the constructor. Static code such as SelfUpdate reaches the window only
        /// through this field, so it can't be used before the window is built.
        /// </summary>
        public static MainWindow WPF = null!;
        /// <summary>
        /// Read by StartClick: true launches the game and exits, false runs the file check again.
        /// </summary>
        public static bool Patched = false;

        /// <summary>
        /// Creates the patcher's main window.
        /// </summary>
        ///
        /// <remarks>
        /// Sets the texts and, under Mono, the hint line. Once the window is loaded it either
        /// asks where to install the game or starts checking the files.
        /// </remarks>
        public MainWindow()
        {
            InitializeComponent();
            WPF = this;
            tb_coverline.Text = Up(Texts.CoverLine);
            btn_start.Content = Up(Texts.Play);
            btn_config.Content = Up(Texts.Settings);
            lb_files.Text = Texts.FilesLabel;
            lb_left.Text = Texts.LeftLabel;
            if (Config.OnMono)
                SetHint(Texts.MonoHint);
            // The install-or-check decision waits for Loaded, so the window is already on screen
            // before the install panel appears or the check begins.
            Loaded += (sender, e) =>
            {
                string folder = Functions.GetCurrentFolder();
                if (Install.Needed(folder))
                    ShowInstall();
                else
                    Start.Patchlist_Thread();
            };
        }

        /// <summary>
        /// Writes every installer label and swaps the status panel for the install panel.
        /// </summary>
        private void ShowInstall()
        {
            tb_install_title.Text = Up(Texts.InstallTitle);
            btn_browse.Content = Up(Texts.Browse);
            cb_shortcut.Content = Texts.Shortcut;
            tb_install_hint.Text = Texts.InstallHint;
            btn_install.Content = Up(Texts.Install);
            btn_install_here.Content = Up(Texts.InstallHere);
            // The trailing backslash is dropped for display, e.g. C:\Games\Gargoyle\ becomes
            // C:\Games\Gargoyle. The tooltip repeats the full text because the block trims with an
            // ellipsis.
            tb_here.Text = Functions.GetCurrentFolder().TrimEnd('\\');
            tb_here.ToolTip = tb_here.Text;
            tx_folder.Text = Install.DefaultFolder();
            pn_status.Visibility = Visibility.Collapsed;
            // pn_install starts Hidden in the markup, so this line is what makes it appear;
            // Installed reverses it after a successful install.
            pn_install.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Opens the Windows folder picker and drops the result into the folder box.
        /// </summary>
        private void BrowseClick(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = Texts.InstallTitle;
                dialog.ShowNewFolderButton = true;
                // Normalize returns null for text it can't use. Only an existing folder is
                // preselected; otherwise the dialog opens at its own default.
                string? current = Install.Normalize(tx_folder.Text);

                if (current != null && System.IO.Directory.Exists(current))
                    dialog.SelectedPath = current;

                // On OK the chosen path is normalized; if Normalize rejects it, the raw selection
                // is shown instead.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    tx_folder.Text = Install.Normalize(dialog.SelectedPath) ?? dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Installs to the folder typed in the box.
        /// </summary>
        private void InstallClick(object sender, RoutedEventArgs e)
        {
            // Null means the text isn't a usable full path, so nothing is installed and the
            // install panel stays up.
            string? path = Install.Normalize(tx_folder.Text);
            if (path == null)
            {
                MessageBox.Show(this, Texts.InstallBadFolder, Texts.Error,
                    MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Written back so the box shows exactly the folder being installed to.
            tx_folder.Text = path;
            // IsChecked is a nullable bool, so comparing it to true treats the indeterminate state
            // as no shortcut.
            Installed(Install.To(path, cb_shortcut.IsChecked == true));
        }

        /// <summary>
        /// Installs beside the patcher itself.
        /// </summary>
        private void InstallHereClick(object sender, RoutedEventArgs e)
        {
            Installed(Install.To(Functions.GetCurrentFolder(), cb_shortcut.IsChecked == true));
        }

        /// <summary>
        /// Either reports the error, or switches back to the status view and starts patching.
        /// </summary>
        ///
        /// <param name="error">
        /// The message from <see cref="Install.To"/>, or null when it worked.
        /// </param>
        private void Installed(string? error)
        {
            // On error the install panel stays visible, so the player can pick another folder and
            // try again.
            if (error != null)
            {
                MessageBox.Show(this, error, Texts.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            pn_install.Visibility = Visibility.Collapsed;
            pn_status.Visibility = Visibility.Visible;
            Start.Patchlist_Thread();
        }

        /// <summary>
        /// Uppercases with the current language's own rules, so accents survive.
        /// </summary>
        private static string Up(string s)
        {
            return s.ToUpper(CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// Runs code on the UI thread, so a worker can set labels and progress bars.
        /// </summary>
        ///
        /// <param name="action">Code that touches the window.</param>
        public static void Ui(Action action)
        {
            // Invoke is synchronous: the calling worker waits until the action has run on the UI
            // thread.
            Application.Current.Dispatcher.Invoke(action);
        }

        ///
        /// <summary>Status line across the bottom of the panel, shown in upper case.</summary>
        ///
        /// <param name="text">The text to show.</param>
        public void SetStatus(string text)
        {
            tb_status.Text = Up(text);
        }

        ///
        /// <summary>Fills the bar, 0.0 empty to 1.0 done.</summary>
        ///
        /// <param name="frac">The fraction.</param>
        public void SetProgress(double frac)
        {
            // Clamped to the range 0 to 1, e.g. 1.3 draws a full bar and -0.2 an empty one.
            // bar_scale scales the 360-wide white border from its left edge, so 0.5 shows 180
            // units.
            bar_scale.ScaleX = Math.Max(0, Math.Min(1, frac));
        }

        /// <summary>
        /// Any item may be null to leave it untouched. Empty shows a dash.
        /// </summary>
        public void SetStats(string? files, string? speed, string? left)
        {
            // The dash is the same placeholder the markup starts with, so an empty string returns
            // a field to its idle look.
            if (files != null) tb_files.Text = files.Length > 0 ? files : "–";
            if (speed != null) tb_speed.Text = speed.Length > 0 ? speed : "–";
            if (left != null) tb_left.Text = left.Length > 0 ? left : "–";
        }

        /// <summary>
        /// The line above the buttons; hidden when empty.
        /// </summary>
        public void SetHint(string text)
        {
            tb_hint.Text = text;
            // Collapsed removes the line from the layout entirely, so an empty hint leaves no gap.
            tb_hint.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The window has no frame, so dragging the title strip or the panel moves the window.
        /// </summary>
        private void Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down, hence the check before calling
            // it.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Starts the game once the files are up to date.
        /// </summary>
        ///
        /// <remarks>
        /// Otherwise the button is disabled and the check runs again.
        /// </remarks>
        private void StartClick(object sender, RoutedEventArgs e)
        {
            // Environment.Exit doesn't return, so after a launch the lines below never run.
            if (Patched)
            {
                Start.Start_EXE();
                Environment.Exit(0);
            }
            // Stays disabled until something calls SetStartEnabled(true).
            btn_start.IsEnabled = false;
            Start.Patchlist_Thread();
        }

        /// <summary>
        /// Enables or disables the Start button.
        /// </summary>
        public void SetStartEnabled(bool enabled)
        {
            btn_start.IsEnabled = enabled;
        }

        private void Minimize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        private void Quit(object sender, RoutedEventArgs e)
        {
            // Exit ends the process even while worker or background threads are still running.
            Environment.Exit(0);
        }

        // Opens the settings program.
        private void ConfigClick(object sender, RoutedEventArgs e)
        {
            Start.Config_EXE();
        }
    }
}
