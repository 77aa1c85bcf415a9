/*
 * Shows a dialog describing an available update and records which of three choices the user
 * picked, closing the window after each choice. The caller reads SelectedAction once the window
 * closes, and a download choice is only recorded after the link opens successfully.
 */
using System.Globalization;
using ProductivityTimesheetApp.Services;
using System.Windows;

namespace ProductivityTimesheetApp.Views
{
    public partial class UpdateAvailableWindow : Window
    {
        private readonly UpdateInfo _update;

        /// <summary>
        /// Keeps the enum's default value if the window is closed without using any button.
        /// </summary>
        public UpdateDialogAction SelectedAction { get; private set; }

        public UpdateAvailableWindow(UpdateInfo update)
        {
            _update = update;
            InitializeComponent();

            HeadingText.Text = $"Version {update.LatestVersion} is available";
            // Left empty when no release time is known; the invariant culture keeps month
            // abbreviations English on every locale.
            ReleasedAtText.Text = update.ReleasedAt is { } releasedAt
                ? $"Released {releasedAt.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture)}"
                : string.Empty;
            ReleaseNotesText.Text = string.IsNullOrWhiteSpace(update.ReleaseNotes)
                ? "This update includes improvements and fixes."
                : update.ReleaseNotes;
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With UseShellExecute the shell opens the URL in the default handler instead of
                // running it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_update.DownloadUri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
                SelectedAction = UpdateDialogAction.Download;
                Close();
            }
            catch (System.Exception ex)
            {
                // On failure the window stays open with SelectedAction unchanged, so the user can
                // still choose Later or Skip.
                App.LogStartupException("Opening update download page failed", ex);
            }
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            SelectedAction = UpdateDialogAction.Later;
            Close();
        }

        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            SelectedAction = UpdateDialogAction.Skip;
            Close();
        }
    }
}
