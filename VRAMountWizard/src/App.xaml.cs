/*
 * Opens the main window with a culture chosen from the command line, the app settings, or neither.
 * On exit it tears down the mount state in UncHelper. Any unhandled exception shows an error box
 * and ends the process with exit code 1.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Windows;

namespace VRAMountWizard
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set only when at least one argument was given, otherwise it stays null.
        /// </summary>
        public static string[] Args;

        private void App_Startup(object sender, StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledException);

            // Any argument at all forces en-US, even when a Culture setting exists.
            if (e.Args.Length > 0)
            {
                Args = e.Args;
                var main = new MainWindow(new CultureInfo("en-US"));
                main.Show();
            }
            else if (ConfigurationManager.AppSettings["Culture"] != null)
            {
                var main = new MainWindow(new CultureInfo(ConfigurationManager.AppSettings["Culture"]));
                main.Show();
            }
            else
            {
                // A null culture is passed when there are no arguments and no Culture setting.
                var main = new MainWindow(null);
                main.Show();
            }           
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                // The order is unmount, then close the disk set, then unload the library; each
                // call does nothing if its own state flag shows nothing is open.
                UncHelper.Unmount();
                UncHelper.CloseDiskSet();
                UncHelper.DisposeLib();
            }
            catch(System.IO.FileNotFoundException)
            {
                // A FileNotFoundException during teardown is reported as a missing module.
                MessageBox.Show(VRAMountWizard.Properties.Resources.err_Module_Not_Found, VRAMountWizard.Properties.Resources.tltError, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MessageBox.Show(VRAMountWizard.Properties.Resources.err_Unhandled_Exception, VRAMountWizard.Properties.Resources.tltError, MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.Exit(1);
        }
    }
}
