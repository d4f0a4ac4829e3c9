/*
 * Hosts the main window, which swaps user controls in one content area and keeps a back stack of
 * earlier views. A toolbar Connect button picks a device mode string from the type of the current
 * view and opens the devices view with it. Status setters go through the Dispatcher, so code on
 * any thread can call them. Instance exposes the most recently constructed window, so other code
 * can reach navigation and status without holding a reference. Each navigation disposes the
 * outgoing view when it implements IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PowerPulseWin.Views;

namespace PowerPulseWin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor, so it holds the most recently created MainWindow and is null
        /// before any exists.
        /// </summary>
        public static MainWindow? Instance { get; private set; }

        /// <summary>
        /// Holds the views beneath the current one, and its count alone decides whether the back
        /// button shows.
        /// </summary>
        private readonly Stack<UserControl> _navStack = new();
        private UserControl? _currentView;

        public MainWindow()
        {
            InitializeComponent();
            Instance = this;

            // The stack is empty on first load and there is no current view, so nothing is pushed
            // and the back button stays collapsed.
            Loaded += (_, _) =>
            {
                NavigateTo(new ModeSelectorView(), addToStack: true);
            };
        }

        // -----------------------------------------------------------------
        //  NAVIGATION
        // -----------------------------------------------------------------
        public void NavigateTo(UserControl view, bool addToStack = true)
        {
            // previous view disposed
            if (_currentView is IDisposable disposable) disposable.Dispose();
            // With addToStack false the outgoing view is dropped instead, so GoBack skips straight
            // past it.
            if (_currentView != null && addToStack)
                _navStack.Push(_currentView);

            _currentView = view;
            contentArea.Content = view;
            // Example: going from the mode selector into another view leaves one entry on the
            // stack, so Back becomes visible.
            btnBack.Visibility = _navStack.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            UpdateToolbarForView(view);
        }

        public void GoBack()
        {
            // On an empty stack this does nothing, so an extra Back click is harmless.
            if (_navStack.Count == 0) return;
            if (_currentView is IDisposable disposable) disposable.Dispose();
            // The popped view is the same instance shown before, not a new one.
            _currentView = _navStack.Pop();
            contentArea.Content = _currentView;
            btnBack.Visibility = _navStack.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            UpdateToolbarForView(_currentView);
        }

        /// <summary>
        /// Only a TerminalView shows the projects button; every other view hides it.
        /// </summary>
        private void UpdateToolbarForView(UserControl view)
        {
            // "Projeleri gör" only relevant for 3D Graphics view
            btnProjects.Visibility = view is TerminalView
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // -----------------------------------------------------------------
        //  STATUS UPDATES
        // -----------------------------------------------------------------
        public void SetStatus(string text)
        {
            // Invoke blocks the caller until the UI thread has applied the text.
            Dispatcher.Invoke(() => txtStatus.Text = text);
        }

        public void SetStatus(string text, Brush color)
        {
            Dispatcher.Invoke(() =>
            {
                txtStatus.Text = text;
                txtStatus.Foreground = color;
            });
        }

        public void SetSubtitle(string text)
        {
            Dispatcher.Invoke(() => txtSubtitle.Text = text);
        }

        public void SetDeviceInfo(string text)
        {
            Dispatcher.Invoke(() => txtDeviceInfo.Text = text);
        }

        // -----------------------------------------------------------------
        //  TOOLBAR EVENTS
        // -----------------------------------------------------------------
        private void BtnBack_Click(object sender, RoutedEventArgs e) => GoBack();

        /// <summary>
        /// "Bağlan" butonu — her view'dan DevicesView'a gider.
        /// Mod, o anki view'a göre seçilir.
        /// </summary>
        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // Views not listed here, such as the mode selector, produce an empty mode string.
            string mode = _currentView switch
            {
                MagneticLiveView        => "magneticlive",
                BandSpectrumView        => "bandspectrum",
                FrqOhmTerraView         => "frqohmterra",
                FFT3DView               => "fft3d",
                SignalLogView           => "signallog",
                TerminalView            => "terminal",
                _                       => ""
            };
            NavigateTo(new DevicesView(mode), addToStack: true);
        }

        /// <summary>
        /// "Projeleri Gör" butonu — sadece 3D Graphics için.
        /// ProjelerView açılır.
        /// </summary>
        private void BtnProjects_Click(object sender, RoutedEventArgs e)
        {
            NavigateTo(new ProjelerView("3dgraphics"), addToStack: true);
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // With Owner set, the dialog stays tied to this window, and ShowDialog blocks until it
            // closes.
            var dlg = new SettingsDialog { Owner = this };
            dlg.ShowDialog();
        }
    }
}
