/*
 * Holds what is known of an SLS device: a display name, its serial number, which mini app is
 * loaded, and one version string per part, all as plain settable properties.
 */
using Devices.Common.Interfaces.Devices;

namespace Devices.Communication.Edge.Devices
{
    public class SlsDeviceDetails : IDeviceDetails
    {
        public enum MiniApp
        {
            None,
            File,
            Flash
        }

        public string PrettyName { get; set; }
        public MiniApp LoadedMiniApp { get; set; }
        public string SerialNumber { get; set; }

        #region Versions

        /// <summary>
        /// Versions are kept as text exactly as given, and each one is null until something sets
        /// it.
        /// </summary>
        public string PlatformType { get; set; }
        public string Fpga { get; set; }
        public string Calibration { get; set; }
        public string FirmwareNios { get; set; }
        public string FpgaNios { get; set; }
        public string FirmwareMsp430 { get; set; }

        #endregion
    }
}
