/*
 * Window whose button runs the update check and shows either the collected console messages or the
 * error text.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace gitupdater
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ProgressBar.Visibility = Visibility.Visible;
                ErrorMessage.Visibility = Visibility.Collapsed;


                StringWriter output = new StringWriter();
                // The updater's Console messages become the VersionInfo text. The redirection is
                // never reset, so later Console writes also go to this writer.
                Console.SetOut(output);
                await GitHubUpdater.CheckForUpdatesAsync();
                VersionInfo.Text = output.ToString();
            }
            catch (Exception ex)
            {
                // Only the exception message is shown here, not the messages collected before the
                // failure.
                ProgressBar.Visibility = Visibility.Collapsed;
                ErrorMessage.Visibility = Visibility.Visible;
                ErrorMessage.Text = "Произошла ошибка: " + ex.Message;
            }
            finally
            {
                ProgressBar.Visibility = Visibility.Collapsed;
            }
        }
    }
}
