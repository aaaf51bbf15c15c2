/*
 * Main window model. It subscribes to the device monitor before starting it, so no attach is
 * missed. Each attached protocol is offered to the imported communications in order, and the first
 * one to claim it gets its device info loaded and a DeviceViewModel built.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Caliburn.Micro;
using Devices.Common.Interfaces.Devices;
using Devices.Common.Interfaces.Protocol;
using Distributor.Communication;
using Distributor.Models;

namespace Distributor.ViewModels
{
    /// <summary>
    /// Shows the connect prompt until a device is attached that one of the device communications
    /// claims; then that device's info and its view.
    /// </summary>
    [Export(typeof(DistributorMainViewModel))]
    public class DistributorMainViewModel : PropertyChangedBase
    {
        private readonly IEnumerable<IDeviceCommunication> _Communications;
        private object _SelectedViewModel;
        private DeviceInfo _DeviceInfo;
        private bool _IsPlusVersion;

        [ImportingConstructor]
        public DistributorMainViewModel(IDeviceMonitor deviceMonitor,
            [ImportMany] IEnumerable<IDeviceCommunication> communications,
            ConnectDeviceViewModel connectDevice)
        {
            this._Communications = communications;
            this.SelectedViewModel = connectDevice;
            // BeginOnUIThread runs Claim on the UI thread, so the bound properties change where
            // the view reads them.
            deviceMonitor.ProtocolAttached += protocol => Execute.BeginOnUIThread(() => this.Claim(protocol));
            deviceMonitor.Start();
        }

        public object SelectedViewModel
        {
            get { return _SelectedViewModel; }
            set
            {
                _SelectedViewModel = value;
                NotifyOfPropertyChange(() => SelectedViewModel);
            }
        }
        public DeviceInfo DeviceInfo
        {
            get { return _DeviceInfo; }
            set
            {
                _DeviceInfo = value;
                NotifyOfPropertyChange(() => DeviceInfo);
            }
        }
        public bool IsPlusVersion
        {
            get { return _IsPlusVersion; }
            set
            {
                _IsPlusVersion = value;
                NotifyOfPropertyChange(() => IsPlusVersion);
            }
        }

        private async void Claim(IProtocol protocol)
        {
            // FirstOrDefault stops at the first Activate that returns true, so later
            // communications are never asked. If none claims the protocol, the current view stays.
            var communication = this._Communications.FirstOrDefault(c => c.Activate(protocol));
            if (communication != null)
            {
                // DeviceInfo is set first because the new view takes its VINs from it.
                this.DeviceInfo = await communication.GetDeviceInfo();
                this.SelectedViewModel = new DeviceViewModel(communication, this.DeviceInfo);
            }
        }
    }
}
