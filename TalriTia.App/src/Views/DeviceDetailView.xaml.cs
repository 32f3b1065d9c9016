/*
 * Hosts the PIN, credentials and reset views in a tab control bound to MainViewModel and reacts to
 * tab switches. Tabs not selected have their inputs cleared and any reset in progress cancelled.
 * Only when the device is unlocked does it report the selection, load the PIN retry count and
 * reset the credential column widths.
 */
using WpfContentControl     = System.Windows.Controls.ContentControl;
using WpfKeyEventHandler    = System.Windows.Input.KeyEventHandler;
using WpfKey                = System.Windows.Input.Key;
using WpfSelectionChangedEventHandler = System.Windows.Controls.SelectionChangedEventHandler;
using WpfTabControl         = System.Windows.Controls.TabControl;
using WpfTabItem            = System.Windows.Controls.TabItem;
using WpfPasswordBox        = System.Windows.Controls.PasswordBox;
using WpfPath               = System.Windows.Shapes.Path;
using WpfTextBox            = System.Windows.Controls.TextBox;
using WpfTextChangedEventHandler = System.Windows.Controls.TextChangedEventHandler;
using WpfUIElement          = System.Windows.UIElement;
using WpfVisibility         = System.Windows.Visibility;
using WpfRoutedEventHandler = System.Windows.RoutedEventHandler;
using TalriTia.App.ViewModels;

namespace TalriTia.App.Views
{
    public partial class DeviceDetailView : System.Windows.Controls.UserControl
    {
        private readonly MainViewModel _mainVm;
        private readonly CredentialsView _credentialsView;

        public DeviceDetailView(MainViewModel mainViewModel, PinManagementView pinManagementView,
            CredentialsView credentialsView, ResetDeviceView resetDeviceView)
        {
            InitializeComponent();
            // Each child view sets its own DataContext in its constructor, so placing it in a tab
            // keeps its view model instead of inheriting MainViewModel.
            DataContext = _mainVm = mainViewModel;
            _credentialsView = credentialsView;
            PinTabContent.Content  = pinManagementView;
            CredTabContent.Content = credentialsView;
            ResetTabContent.Content = resetDeviceView;
            DetailTabs.SelectionChanged += OnDetailTabsSelectionChanged;
        }

        private void OnDetailTabsSelectionChanged(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors such as grids or combo boxes
            // inside the tabs; only changes raised by DetailTabs itself are handled here.
            if (!ReferenceEquals(e.OriginalSource, DetailTabs)) return;
            if (DetailTabs.SelectedItem is not System.Windows.Controls.TabItem item) return;

            // Every tab other than the selected one is cleaned up, not only the one just left, and
            // this runs even while the device is locked.
            if (!ReferenceEquals(item, ResetTabItem))
                _mainVm.ResetDevice.CancelIfInProgress();

            if (!ReferenceEquals(item, PinTabItem))
                _mainVm.PinManagement.ClearPinInputs();

            if (!ReferenceEquals(item, CredTabItem))
                _mainVm.Credentials.ClearPinInput();

            if (!_mainVm.IsDeviceUnlocked) return;

            // The view model learns only whether the PIN tab is selected; the retry count is
            // loaded just for that tab.
            var isPin = ReferenceEquals(item, PinTabItem);
            _mainVm.NotifyDetailTabSelection(isPin);
            if (isPin)
                _mainVm.PinManagement.EnsureRetryCountLoaded();

            // Always reset column widths to default when the user returns to the Credentials tab
            if (ReferenceEquals(item, CredTabItem))
                _credentialsView.ResetColumnWidthsToDefault();
        }
    }
}
