/*
 * Holds the title and prompt text shown while no device is connected, with fixed English defaults
 * set in the constructor. Each setter raises a property change so bound views update.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;
using Distributor;

namespace Distributor.ViewModels
{
    /// <summary>
    /// Shared means the container hands out one instance, so changes to its text are seen by every
    /// view bound to it.
    /// </summary>
    [Export(typeof(ConnectDeviceViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ConnectDeviceViewModel : PropertyChangedBase
    {
        private string _Title;
        private string _UpdateText;

        public string Title
        {
            get { return _Title; }
            set
            {
                _Title = value;
                NotifyOfPropertyChange(() => Title);
            }
        }
        public string UpdateText
        {
            get { return _UpdateText; }
            set
            {
                _UpdateText = value;
                NotifyOfPropertyChange(() => UpdateText);
            }
        }

        public ConnectDeviceViewModel()
        {
            this.Title = "CONNECT DEVICE";
            this.UpdateText = "Please plug your device into your PC to check for Updates";
        }
    }
}
