using System.Windows.Controls;

namespace Distributor.Views
{
    /// <summary>
    /// Interaction logic for ConnectDeviceView.xaml
    /// </summary>
    public partial class ConnectDeviceView : UserControl
    {
        public ConnectDeviceView()
        {
            InitializeComponent();
        }
    }
}
