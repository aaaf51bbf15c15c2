/*
 * Code-behind for a borderless main window that supplies its own chrome: the grip resizes the
 * window, the title bar moves it, and the buttons close, minimize, maximize and restore it.
 */
using NonWindowsCommon;
using System.Windows;
using System.Windows.Controls;

namespace Distributor.Views
{
    /// <summary>
    /// Interaction logic for DistributorMainView.xaml
    /// </summary>
    public partial class DistributorMainView
    {
        public DistributorMainView()
        {
            InitializeComponent();

            // The resizer lets a drag on the bottom-right grip resize the window and a drag on the
            // title bar move it, in place of the system frame.
            DNBSoft.WPF.WindowResizer resizer = new DNBSoft.WPF.WindowResizer(this);

            resizer.AddResizerRightDown(WindowResizeGrip);
            resizer.AddWindowMove(Titlebar);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            // Maximize and Restore swap visibility so only the button that fits the current state
            // shows.
            this.WindowState = System.Windows.WindowState.Normal;
            RestoreButton.Visibility = System.Windows.Visibility.Collapsed;
            MaximizeButton.Visibility = System.Windows.Visibility.Visible;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Maximized;
            RestoreButton.Visibility = System.Windows.Visibility.Visible;
            MaximizeButton.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // The button visibility is left as it is, so on return the window shows the same
            // button as before it was minimized.
            this.WindowState = System.Windows.WindowState.Minimized;
        }
    }
}
