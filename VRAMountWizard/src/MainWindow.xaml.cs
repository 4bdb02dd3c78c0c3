/*
 * Collects a UNC path, user name and password and hands them to the static UncHelper. It then
 * walks UncHelper through connecting, reading the config and finding VMDKs, stopping at the first
 * failing step. On success it builds one grid row per reported partition, pairing a drive combo
 * box with a read-only partition name. The mount click turns the chosen drive and partition pairs
 * into a dictionary and mounts them through UncHelper. All state between the two clicks lives in
 * UncHelper's static properties and in the generated grid controls, and only a fully successful
 * connect enables the mount button.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace VRAMountWizard
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(CultureInfo culture)
        {
            // A null culture leaves the thread cultures and resource lookups as they were.
            if (culture != null)
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
                // Set on the resources class as well, so Properties.Resources strings use the
                // chosen language and not just the thread's UI culture.
                Properties.Resources.Culture = culture;
            }

            InitializeComponent();

            // Arguments fill the UNC path, user name and password in this order
            if (App.Args != null)
            {
                // Missing later arguments become empty strings. For example, a single argument
                // fills only the path, and the validators then check the empty fields at connect
                // time.
                txtUncPath.Text = App.Args[0];
                txtUsername.Text = (App.Args.Length > 1) ? App.Args[1] : "";
                txtPass.Password = (App.Args.Length > 2) ? App.Args[2] : "";
            }
        }

        /// <summary>
        /// Gives every failure the same localized title and error icon.
        /// </summary>
        private void ShowError(string message)
        {
            MessageBox.Show(message, Properties.Resources.tltError, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            // Fields are checked in on-screen order and the first failure returns, so each click
            // shows at most one error.
            if (!UncHelper.ValidateUncPath(txtUncPath.Text))
            {
                ShowError(Properties.Resources.err_Invalid_Unc_Path);
                return;
            }
            if (!UncHelper.ValidateUsername(txtUsername.Text))
            {
                ShowError(Properties.Resources.err_Invalid_Username);
                return;
            }
            if (!UncHelper.ValidatePass(txtPass.Password))
            {
                ShowError(Properties.Resources.err_Invalid_Pass);
                return;
            }

            // Values are stored on UncHelper only after all three pass, and the calls below read
            // them from there.
            UncHelper.UncPath = txtUncPath.Text;
            UncHelper.Username = txtUsername.Text;
            UncHelper.Pass = txtPass.Password;

            // Each step runs only if the previous one returned RES_SUCCESS, so res ends up holding
            // the first failing code. For example, a missing config leaves RES_ERR_CFG_NOT_FOUND
            // and GetVmdks never runs.
            int res = UncHelper.Connect();
            if (res == UncHelper.RES_SUCCESS)
            {
                res = UncHelper.ReadConfigInfo();
            }
            if (res == UncHelper.RES_SUCCESS)
            {
                res = UncHelper.GetVmdks();
            }

            switch (res)
            {
                case UncHelper.RES_SUCCESS:
                    break;
                case UncHelper.RES_ERR_NO_VMDKS:
                    ShowError(Properties.Resources.err_No_Vmdks);
                    return;
                case UncHelper.RES_ERR_CFG_NOT_FOUND:
                    ShowError(Properties.Resources.err_Config_Not_Found);
                    return;
                case UncHelper.RES_ERR_CFG_WRONG_FMT:
                    ShowError(Properties.Resources.err_Config_Wrong_Format);
                    return;
                // Any other code, including a failed connection, gets the generic connection
                // message.
                default:
                    ShowError(Properties.Resources.err_Connection_Failed);
                    return;
            }

            List<string> partitions = UncHelper.GetVmdkPartitions();
            // Null is the failure signal for partition reading.
            if (partitions == null)
            {
                ShowError(Properties.Resources.err_No_Partitions);
                return;
            }

            // Removes rows from an earlier connect so that repeated clicks don't stack them.
            grdBindings.Children.Clear();
            grdBindings.RowDefinitions.Clear();

            // Every combo box shares this one drive list, so the same drive can be picked in
            // several rows; btnMount_Click catches that.
            List<string> drives = UncHelper.GetDrives();
            int row = 0;
            foreach (string partition in partitions)
            {
                grdBindings.RowDefinitions.Add(new RowDefinition());

                // Tag carries the partition name so the mount handler can pair drive and partition
                // from the combo box alone.
                ComboBox cmbDrive = new ComboBox
                {
                    Width = 70,
                    Margin = new Thickness(0, 2, 0, 2),
                    ItemsSource = drives,
                    Tag = partition
                };
                grdBindings.Children.Add(cmbDrive);
                Grid.SetRow(cmbDrive, row);
                Grid.SetColumn(cmbDrive, 0);

                TextBox txtPartition = new TextBox
                {
                    Margin = new Thickness(5, 2, 0, 2),
                    IsReadOnly = true
                };
                txtPartition.Text = partition;
                grdBindings.Children.Add(txtPartition);
                Grid.SetRow(txtPartition, row);
                Grid.SetColumn(txtPartition, 1);

                // Column 0 holds the drive choice and column 1 the partition name, one row per
                // partition.
                row++;
            }

            btnMount.IsEnabled = true;
        }

        private void btnMount_Click(object sender, RoutedEventArgs e)
        {
            // Maps each chosen drive to its partition; a duplicate key means the same drive was
            // chosen twice.
            Dictionary<string, string> binds = new Dictionary<string, string>();

            // Rows without a chosen drive are skipped, so some partitions can stay unmounted.
            foreach (ComboBox cmbDrive in grdBindings.Children.OfType<ComboBox>().Where(c => c.SelectedItem != null))
            {
                // Picking one drive for two partitions stops here, before anything is passed to
                // UncHelper.
                if (binds.ContainsKey((string)cmbDrive.SelectedItem))
                {
                    ShowError(Properties.Resources.err_Drive_Used_Twice);
                    return;
                }
                binds.Add((string)cmbDrive.SelectedItem, (string)cmbDrive.Tag);
            }

            if (binds.Count == 0)
            {
                ShowError(Properties.Resources.err_No_Drive_Selected);
                return;
            }

            UncHelper.SetBindings(binds);
            if (!UncHelper.Mount())
            {
                ShowError(Properties.Resources.err_Mount_Failed);
                return;
            }

            // The status window shows itself and keeps the program running
            new StatusWindow();
            // The status window already exists here, so closing this one doesn't end the program.
            Close();
        }
    }
}
