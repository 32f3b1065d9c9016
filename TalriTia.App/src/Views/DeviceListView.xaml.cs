/*
 * Shows the device list, bound to the DeviceListViewModel passed to its constructor.
 */
using TalriTia.App.ViewModels;

namespace TalriTia.App.Views
{
    public partial class DeviceListView : System.Windows.Controls.UserControl
    {
        public DeviceListView(DeviceListViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
