/*
 * Shows the reset screen, bound to the ResetDeviceViewModel passed to its constructor.
 */
using TalriTia.App.ViewModels;

namespace TalriTia.App.Views
{
    public partial class ResetDeviceView : System.Windows.Controls.UserControl
    {
        public ResetDeviceView(ResetDeviceViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
