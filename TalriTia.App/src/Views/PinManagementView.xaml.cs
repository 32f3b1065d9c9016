/*
 * Code-behind for changing the PIN. The current, new and confirm fields each pair a masked
 * PasswordBox with a plain TextBox and report edits to PinManagementViewModel through their own
 * handlers. One shared helper performs the eye-button swap for any pair. The view model's
 * PasswordClearRequested event empties all six inputs and returns every pair to its masked state.
 */
using TalriTia.App.ViewModels;
using WpfPasswordBox = System.Windows.Controls.PasswordBox;
using WpfTextBox     = System.Windows.Controls.TextBox;
using WpfPath        = System.Windows.Shapes.Path;
using WpfUIElement   = System.Windows.UIElement;
using WpfVisibility  = System.Windows.Visibility;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;

namespace TalriTia.App.Views
{
    public partial class PinManagementView : System.Windows.Controls.UserControl
    {
        private readonly PinManagementViewModel _vm;
        /// <summary>
        /// One flag per field, true while that field's plain TextBox is shown; each toggle handler
        /// flips its own flag before applying it.
        /// </summary>
        private bool _currentPinVisible, _newPinVisible, _confirmPinVisible;

        public PinManagementView(PinManagementViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            _vm = viewModel;

            // Sync from either field into the ViewModel
            CurrentPinBox.PasswordChanged   += (_, _) => _vm.OnCurrentPinChanged(CurrentPinBox.Password);
            NewPinBox.PasswordChanged       += (_, _) => _vm.OnNewPinChanged(NewPinBox.Password);
            ConfirmPinBox.PasswordChanged   += (_, _) => _vm.OnConfirmPinChanged(ConfirmPinBox.Password);
            // Each field is wired on both its controls, so the visible one feeds the matching
            // view-model method; TextBox text goes through CopyOf.
            CurrentPinText.TextChanged      += (_, _) => _vm.OnCurrentPinChanged(CopyOf(CurrentPinText.Text));
            NewPinText.TextChanged          += (_, _) => _vm.OnNewPinChanged(CopyOf(NewPinText.Text));
            ConfirmPinText.TextChanged      += (_, _) => _vm.OnConfirmPinChanged(CopyOf(ConfirmPinText.Text));

            // Clear inputs when ViewModel signals it
            _vm.PasswordClearRequested += () =>
            {
                CurrentPinBox.Clear();  CurrentPinText.Clear();
                NewPinBox.Clear();      NewPinText.Clear();
                ConfirmPinBox.Clear();  ConfirmPinText.Clear();
                // Flags are reset along with visibility, so the next click on any eye reveals that
                // field.
                _currentPinVisible = _newPinVisible = _confirmPinVisible = false;
                CurrentPinBox.Visibility = NewPinBox.Visibility = ConfirmPinBox.Visibility = WpfVisibility.Visible;
                CurrentPinText.Visibility = NewPinText.Visibility = ConfirmPinText.Visibility = WpfVisibility.Collapsed;
                CurrentPinEyeOpen.Visibility = NewPinEyeOpen.Visibility = ConfirmPinEyeOpen.Visibility = WpfVisibility.Collapsed;
                CurrentPinEyeOff.Visibility = NewPinEyeOff.Visibility = ConfirmPinEyeOff.Visibility = WpfVisibility.Visible;
            };
        }

        /// <summary>
        /// Builds a new string from the characters of s, so the view model receives a separate
        /// string and not the TextBox's Text instance.
        /// </summary>
        private static string CopyOf(string s) => new string(s.AsSpan());

        /// <summary>
        /// Revealing copies the password into the TextBox, focuses it and puts the caret at the
        /// end. Hiding copies the text back into the PasswordBox and focuses it. Setting either
        /// value raises that control's change event, which re-sends the same PIN to the view model.
        /// </summary>
        private static void ApplyEyeToggle(WpfPasswordBox pb, WpfTextBox tb,
            WpfPath eyeOpenPath, WpfPath eyeOffPath, bool nowVisible)
        {
            if (nowVisible)
            {
                tb.Text = pb.Password;
                pb.Visibility = WpfVisibility.Collapsed;
                tb.Visibility = WpfVisibility.Visible;
                eyeOpenPath.Visibility = WpfVisibility.Visible;
                eyeOffPath.Visibility  = WpfVisibility.Collapsed;
                tb.Focus();
                tb.CaretIndex = tb.Text.Length;
            }
            else
            {
                pb.Password = tb.Text;
                tb.Visibility = WpfVisibility.Collapsed;
                pb.Visibility = WpfVisibility.Visible;
                eyeOpenPath.Visibility = WpfVisibility.Collapsed;
                eyeOffPath.Visibility  = WpfVisibility.Visible;
                pb.Focus();
            }
        }

        private void ToggleCurrentPin_Click(object sender, WpfRoutedEventArgs e)
        {
            _currentPinVisible = !_currentPinVisible;
            ApplyEyeToggle(CurrentPinBox, CurrentPinText, CurrentPinEyeOpen, CurrentPinEyeOff, _currentPinVisible);
        }

        private void ToggleNewPin_Click(object sender, WpfRoutedEventArgs e)
        {
            _newPinVisible = !_newPinVisible;
            ApplyEyeToggle(NewPinBox, NewPinText, NewPinEyeOpen, NewPinEyeOff, _newPinVisible);
        }

        private void ToggleConfirmPin_Click(object sender, WpfRoutedEventArgs e)
        {
            _confirmPinVisible = !_confirmPinVisible;
            ApplyEyeToggle(ConfirmPinBox, ConfirmPinText, ConfirmPinEyeOpen, ConfirmPinEyeOff, _confirmPinVisible);
        }
    }
}
