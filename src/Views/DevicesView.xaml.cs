/*
 * Fills the list with paired devices on Loaded and preselects the one whose address matches the
 * saved setting. On Connect it stores the selected device's address, sets the window subtitle and
 * replaces this picker with the view named by the mode string. List items and _devices share
 * indices, which is how a selection maps back to a device.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PowerPulseWin.Helpers;
using PowerPulseWin.Services;

namespace PowerPulseWin.Views
{
    /// <summary>
    /// Lists the paired devices; connecting saves the chosen address and opens the view of the
    /// mode this picker was opened from.
    /// </summary>
    public partial class DevicesView : UserControl
    {
        private readonly string _mode;
        private List<(string Name, string Address)> _devices = new();

        public DevicesView(string mode)
        {
            _mode = mode;
            InitializeComponent();
            Loaded += (_, _) => LoadDevices();
        }

        private void LoadDevices()
        {
            _devices = BluetoothSerialService.GetPairedDevices();
            string? saved = AppSettings.DeviceAddress;
            lstDevices.Items.Clear();
            foreach (var device in _devices)
            {
                // Unnamed devices are shown by address alone; named ones as the name followed by
                // the address in parentheses.
                lstDevices.Items.Add(string.IsNullOrEmpty(device.Name)
                    ? device.Address : $"{device.Name}  ({device.Address})");
                // If several entries share the saved address, the last one ends up selected.
                if (device.Address == saved)
                    lstDevices.SelectedIndex = lstDevices.Items.Count - 1;
            }

            txtEmpty.Text = LocaleHelper.S("msg_no_paired_devices");
            txtEmpty.Visibility = _devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, the user is warned and the picker stays open.
            if (lstDevices.SelectedIndex < 0)
            {
                MessageBox.Show(LocaleHelper.S("msg_select_device"), LocaleHelper.S("dialog_warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var device = _devices[lstDevices.SelectedIndex];
            AppSettings.DeviceAddress = device.Address;
            MainWindow.Instance?.SetSubtitle(string.IsNullOrEmpty(device.Name) ? device.Address : device.Name);

            // An unknown mode yields null, and the picker just goes back instead of opening a
            // view.
            UserControl? view = _mode switch
            {
                "magneticlive" => new MagneticLiveView(),
                "terminal"     => new TerminalView(),
                "bandspectrum" => new BandSpectrumView(),
                "frqohmterra"  => new FrqOhmTerraView(),
                "fft3d"        => new FFT3DView(),
                "signallog"    => new SignalLogView(),
                _              => null
            };
            if (view is null)
                MainWindow.Instance?.GoBack();
            else
                MainWindow.Instance?.NavigateTo(view, addToStack: false);
        }
    }
}
