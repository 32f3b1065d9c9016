using System.Windows;
using TalriTia.App.ViewModels;
using TalriTia.App.Views;

namespace TalriTia.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Hosts the device list and the detail view. Activation drives the list's watch, and the
        /// About window opens over this window with the shared update state.
        /// </summary>
        public MainWindow(MainViewModel viewModel, DeviceListView deviceListView,
            DeviceDetailView deviceDetailView, UpdateViewModel updateViewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            DeviceListHost.Content = deviceListView;
            DeviceDetailHost.Content = deviceDetailView;

            Activated += (_, _) => viewModel.DeviceList.SetAppActive(true);
            Deactivated += (_, _) => viewModel.DeviceList.SetAppActive(false);
            viewModel.ShowAboutRequested += () =>
                new AboutWindow(updateViewModel, viewModel.AppVersion) { Owner = this }.ShowDialog();
        }
    }
}
