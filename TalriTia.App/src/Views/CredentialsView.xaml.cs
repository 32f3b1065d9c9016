/*
 * Code-behind for the credentials tab: it syncs the PIN entry with CredentialsViewModel and swaps
 * between a masked PasswordBox and a plain TextBox on the eye button. It also runs the load
 * command on Enter, scrolls the credential grid on the mouse wheel and restores the grid's column
 * proportions when the hosting view asks. The view model's PasswordClearRequested event empties
 * the field and returns it to its masked state.
 */
using System.Windows.Controls;
using TalriTia.App.Services;
using TalriTia.App.ViewModels;
using WpfButton = System.Windows.Controls.Button;
using WpfGrid   = System.Windows.Controls.DataGrid;
using WpfKeyEventArgs     = System.Windows.Input.KeyEventArgs;
using WpfKey              = System.Windows.Input.Key;
using WpfMouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using WpfPasswordBox      = System.Windows.Controls.PasswordBox;
using WpfPath             = System.Windows.Shapes.Path;
using WpfTextBox          = System.Windows.Controls.TextBox;
using WpfUIElement        = System.Windows.UIElement;
using WpfVisibility       = System.Windows.Visibility;

namespace TalriTia.App.Views
{
    public partial class CredentialsView : UserControl
    {
        private readonly CredentialsViewModel _vm;
        /// <summary>
        /// True while the plain TextBox is shown instead of the PasswordBox; the visibility of both
        /// inputs and both eye icons follows this flag.
        /// </summary>
        private bool _credPinVisible;

        // Default widths for all non-PinStatus columns (restored each time user returns to Credentials tab)
        private static readonly DataGridLength DefaultColNarrow =
            new(0.9, DataGridLengthUnitType.Star);   // RP ID, Username, Display name
        private static readonly DataGridLength DefaultColWide =
            new(1.15, DataGridLengthUnitType.Star);   // Credential ID, User ID

        public CredentialsView(CredentialsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            _vm = viewModel;

            // Sync PIN from either field into the ViewModel
            CredPinBox.PasswordChanged += (_, _) => _vm.OnPinChanged(CredPinBox.Password);
            // Both inputs report changes, so whichever one is visible feeds the view model. The
            // TextBox value is passed as a new string built from its characters, not the Text
            // instance itself.
            CredPinText.TextChanged    += (_, _) => _vm.OnPinChanged(new string(CredPinText.Text.AsSpan()));

            // Clear inputs when the ViewModel requests it
            _vm.PasswordClearRequested += () =>
            {
                CredPinBox.Clear();
                CredPinText.Clear();
                _credPinVisible               = false;
                CredPinBox.Visibility         = WpfVisibility.Visible;
                CredPinText.Visibility        = WpfVisibility.Collapsed;
                CredPinEyeOpen.Visibility     = WpfVisibility.Collapsed;
                CredPinEyeOff.Visibility      = WpfVisibility.Visible;
            };

        }

        /// <summary>Resets all DataGrid columns to their original proportions (called when returning to the Credentials tab).</summary>
        public void ResetColumnWidthsToDefault()
        {
            var cols = CredDataGrid?.Columns;
            // With fewer than five columns nothing is changed; any column after the fifth keeps
            // its width.
            if (cols == null || cols.Count < 5) return;
            // Star widths share space in proportion. Among these five alone the weights sum to
            // 0.9×3 + 1.15×2 = 5.0, so each narrow column gets 18% and each wide one 23%.
            cols[0].Width = DefaultColNarrow; // RP ID
            cols[1].Width = DefaultColNarrow; // Username
            cols[2].Width = DefaultColNarrow; // Display name
            cols[3].Width = DefaultColWide;   // Credential ID
            cols[4].Width = DefaultColWide;   // User ID
        }

        private void CredDataGrid_PreviewMouseWheel(object? sender,
            WpfMouseWheelEventArgs e)
        {
            if (CredDataGrid == null || e.Handled) return;

            var scroller = FindDescendantScrollViewer(CredDataGrid);
            if (scroller == null) return;

            // Always mark handled so the wheel never hits the window scrollbar.
            if (scroller.ScrollableHeight <= 0)
            {
                e.Handled = true;
                return;
            }

            // Wheel-up gives a positive Delta, so subtracting moves toward the top. With offset 50
            // and Delta 120 the target is -70, clamped to 0; with Delta -120 and ScrollableHeight
            // 100 it is 170, clamped to 100.
            var target = scroller.VerticalOffset - e.Delta;
            target = Math.Max(0, Math.Min(target, scroller.ScrollableHeight));
            scroller.ScrollToVerticalOffset(target);
            e.Handled = true;
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first ScrollViewer met in child
        /// order, or null if there is none; the root itself is not tested.
        /// </summary>
        private static ScrollViewer? FindDescendantScrollViewer(
            System.Windows.DependencyObject root)
        {
            var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer sv) return sv;
                var inner = FindDescendantScrollViewer(child);
                if (inner != null) return inner;
            }
            return null;
        }

        private void CredPinBox_KeyDown(object sender, WpfKeyEventArgs e)
        {
            // Enter key → Load
            if (e.Key == WpfKey.Enter)
            {
                // CanExecute is checked first, so Enter does nothing while loading is not allowed;
                // Enter is marked handled either way.
                if (_vm.LoadCredentialsCommand.CanExecute(null))
                    _vm.LoadCredentialsCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void ToggleCredPin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _credPinVisible = !_credPinVisible;
            if (_credPinVisible)
            {
                // The current PIN is carried into the control being shown, which raises that
                // control's change event and re-sends the same value to the view model.
                CredPinText.Text           = CredPinBox.Password;
                CredPinBox.Visibility      = WpfVisibility.Collapsed;
                CredPinText.Visibility     = WpfVisibility.Visible;
                CredPinEyeOpen.Visibility  = WpfVisibility.Visible;
                CredPinEyeOff.Visibility   = WpfVisibility.Collapsed;
                CredPinText.Focus();
                CredPinText.CaretIndex     = CredPinText.Text.Length;
            }
            else
            {
                CredPinBox.Password        = CredPinText.Text;
                CredPinText.Visibility     = WpfVisibility.Collapsed;
                CredPinBox.Visibility      = WpfVisibility.Visible;
                CredPinEyeOpen.Visibility  = WpfVisibility.Collapsed;
                CredPinEyeOff.Visibility   = WpfVisibility.Visible;
                CredPinBox.Focus();
            }
        }
    }
}
