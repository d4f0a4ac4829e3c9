using System;

namespace PowerPulseWin
{
    /// <summary>
    /// App-wide defaults and option lists shared by the device, settings and 3D views.
    /// </summary>
    public static class Constants
    {
        public const string AppName = "Power Pulse HF Spectrum Analyzer";
        /// <summary>
        /// The display version string is kept apart from VersionCode, so a change to one leaves the
        /// other unchanged.
        /// </summary>
        public const string AppVersion = "2.2";
        public const int VersionCode = 4;

        // Supported baud rates list
        public static readonly int[] BaudRates =
        {
            300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 28800,
            38400, 57600, 115200, 230400, 460800, 921600
        };

        // Bluetooth Serial Port Profile UUID
        public static readonly Guid BluetoothSppUuid = new Guid("00001101-0000-1000-8000-00805F9B34FB");

        // Default signal (Varsayilan Sinyal) value
        public const int DefaultVarsayilanSinyal = 31964;

        // Default balance value
        public const int DefaultBalance = 3;

        // Default mod threshold
        public const int DefaultThreshold = 1;

        // Default baud rate
        public const int DefaultBaudRate = 115200;

        // Default device mode
        public const string DefaultDeviceMode = "single";

        // Default number of devices in multi mode
        public const int DefaultDeviceCount = 10;

        /// <summary>
        /// Style and colorscale names are passed on as plain strings, so their spelling must match
        /// what the 3D view consumes.
        /// </summary>
        public static readonly string[] StyleValues =
        {
            "surface", "wireframe", "surface_grid", "contour", "projections", "glass",
            "floor_map", "heatmap", "scatter", "surface_scatter"
        };

        public static readonly string[] Colorscales =
        {
            "Jet", "Viridis", "Plasma", "Inferno", "Magma", "Hot", "YlOrRd", "YlGnBu",
            "Bluered", "RdBu", "Earth", "Electric", "Portland", "Picnic", "Rainbow",
            "Blackbody", "Cividis", "Turbo"
        };
    }
}
