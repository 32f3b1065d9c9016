using System.Windows;

namespace TalriTia.App.Views
{
    /// <summary>
    /// The small input window behind IDialogService.PromptAsync: a prompt, a text box holding the
    /// initial text, OK and Cancel.
    /// </summary>
    public partial class PromptWindow : Window
    {
        public PromptWindow(string title, string prompt, string initial)
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            InputBox.Text = initial;
            Loaded += (_, _) =>
            {
                InputBox.Focus();
                InputBox.SelectAll();
            };
        }

        /// <summary>The text when the window closed with OK.</summary>
        public string Answer => InputBox.Text;

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
