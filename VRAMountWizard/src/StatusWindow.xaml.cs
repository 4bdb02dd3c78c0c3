/*
 * Shows the active mount: the UNC path, VM name, task, and one grid row per drive-to-partition
 * binding. A FileSystemWatcher on the config file's folder closes the window without prompting
 * once that exact file is deleted. If the config file is already missing when the window is built,
 * the window closes at once. Any other close asks the user to confirm the unmount, and any answer
 * but Yes keeps the window open. The isFinished flag is what lets the watcher path and the
 * missing-file path skip the prompt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace VRAMountWizard
{
    /// <summary>
    /// Interaction logic for StatusWindow.xaml
    /// </summary>
    public partial class StatusWindow : Window
    {
        /// <summary>
        /// Created only when the config file exists, so it may be null when the window closes.
        /// </summary>
        FileSystemWatcher watcher;
        /// <summary>
        /// When true, Window_Closing closes without asking for confirmation.
        /// </summary>
        bool isFinished = false;

        public StatusWindow()
        {
            InitializeComponent();

            if (File.Exists(UncHelper.ConfigPath))
            {
                watcher = new FileSystemWatcher(UncHelper.ConfigPath.Substring(0, UncHelper.ConfigPath.LastIndexOf("\\")));
                watcher.Deleted += new FileSystemEventHandler(Unmounted_Externally);
                watcher.EnableRaisingEvents = true;

                txtUncPath.Text = UncHelper.UncPath;
                // Null or empty values show the strNA text instead.
                txtVmName.Text = (string.IsNullOrEmpty(UncHelper.VmInfo.VmName)) ? Properties.Resources.strNA : UncHelper.VmInfo.VmName;
                txtTask.Text = (string.IsNullOrEmpty(UncHelper.VmInfo.Task)) ? Properties.Resources.strNA : UncHelper.VmInfo.Task;

                // Each binding gets a new row, with the drive in column 0 and the partition in
                // column 1; row counts up in step with the added RowDefinitions.
                int row = 0;
                foreach (KeyValuePair<string, string> bind in UncHelper.GetBindings())
                {
                    grdBindings.RowDefinitions.Add(new RowDefinition());

                    TextBox txtDrive = new TextBox
                    {
                        Width = 70,
                        Margin = new Thickness(0, 2, 0, 2),
                        IsReadOnly = true
                    };
                    txtDrive.Text = bind.Key;
                    grdBindings.Children.Add(txtDrive);
                    Grid.SetRow(txtDrive, row);
                    Grid.SetColumn(txtDrive, 0);

                    TextBox txtPartition = new TextBox
                    {
                        Margin = new Thickness(5, 2, 0, 2),
                        IsReadOnly = true
                    };
                    txtPartition.Text = bind.Value;
                    grdBindings.Children.Add(txtPartition);
                    Grid.SetRow(txtPartition, row);
                    Grid.SetColumn(txtPartition, 1);

                    row++;
                }

                // Display the status window without blocking the current thread
                Show();
            }
            else
            {
                // Set before Close so Window_Closing does not ask for confirmation.
                isFinished = true;
                Close();
            }
        }

        private void btnUnmount_Click(object sender, RoutedEventArgs e)
        {
            // Goes through Window_Closing, which asks for confirmation.
            Close();
        }

        private void Unmounted_Externally(object sender, FileSystemEventArgs e)
        {
            // Close the window on the UI thread, the watcher raises events on another thread
            if (e.FullPath.ToUpper() == UncHelper.ConfigPath.ToUpper())
            {
                // Set before closing so the deletion closes the window without a prompt; the
                // upper-cased comparison is needed because ConfigPath is stored in upper case
                // while FullPath keeps the casing of the file system.
                isFinished = true;
                Dispatcher.Invoke(new Action(() => Close()));
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only user-started closes reach this prompt.
            if (!isFinished)
            {
                MessageBoxResult res = MessageBox.Show(Properties.Resources.msg_Want_to_Unmount, Properties.Resources.btnUnmount, MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

                if (res != MessageBoxResult.Yes)
                {
                    // Answering No cancels the close.
                    e.Cancel = true;
                }
            }

            // Stop watching once the window closes, so no later event closes it again
            if (!e.Cancel && watcher != null)
            {
                watcher.Dispose();
            }
        }
    }
}
