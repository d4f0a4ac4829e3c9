/*
 * Holds the mode buttons; each one creates a fresh view and hands it to the main window, so no
 * view state carries over between visits. The Magnetic and 3D Graphics buttons both open a
 * TerminalView.
 */
using System.Windows;
using System.Windows.Controls;

namespace PowerPulseWin.Views
{
    public partial class ModeSelectorView : UserControl
    {
        public ModeSelectorView()
        {
            InitializeComponent();
        }

        private void Navigate(UserControl view)
        {
            // Does nothing when MainWindow.Instance is null; every mode passes true as the second
            // argument.
            MainWindow.Instance?.NavigateTo(view, true);
        }

        private void BtnMagnetic_Click(object sender, RoutedEventArgs e)
        {
            Navigate(new TerminalView());
        }

        private void BtnMagneticLive_Click(object sender, RoutedEventArgs e)
        {
            Navigate(new MagneticLiveView());
        }

        private void BtnFrqOhmTerra_Click(object sender, RoutedEventArgs e)
        {
            Navigate(new FrqOhmTerraView());
        }

        private void Btn3DGraphics_Click(object sender, RoutedEventArgs e)
        {
            Navigate(new TerminalView());
        }

        private void BtnBandSpectrum_Click(object sender, RoutedEventArgs e)
        {
            Navigate(new BandSpectrumView());
        }

        private void BtnFFT3D_Click(object sender, RoutedEventArgs e)
        {
            Navigate(new FFT3DView());
        }

        private void BtnSignalLog_Click(object sender, RoutedEventArgs e)
        {
            Navigate(new SignalLogView());
        }
    }
}
