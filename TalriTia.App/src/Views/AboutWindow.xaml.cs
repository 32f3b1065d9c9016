using System.Windows;
using TalriTia.App.ViewModels;

namespace TalriTia.App.Views
{
    /// <summary>
    /// The App's version and the update check, download and show-file controls. The update state
    /// lives in the shared UpdateViewModel, so it survives closing the window.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow(UpdateViewModel viewModel, string appVersion)
        {
            InitializeComponent();
            DataContext = viewModel;
            VersionText.Text = appVersion;
        }
    }
}
