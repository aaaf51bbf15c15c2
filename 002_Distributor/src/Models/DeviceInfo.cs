/*
 * Plain property bag for one device's identity, firmware status and associated Vins strings, with
 * no validation.
 */
using System.Collections.Generic;

namespace Distributor.Models
{
    public class DeviceInfo
    {
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public bool FirmwareUpToDate { get; set; }
        public bool Is87x00Device { get; set; }
        public IEnumerable<string> Vins { get; set; }
    }
}
