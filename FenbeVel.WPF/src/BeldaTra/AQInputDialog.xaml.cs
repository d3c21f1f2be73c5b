/*
 * Shows a modal text prompt and returns the entered text, or null if the dialog is not confirmed.
 * Show fills in the prompt, preselects the default text and blocks in ShowDialog. The OK button
 * and the Enter key store the text and set DialogResult to true, which closes the window. Cancel,
 * or any other way of closing the window, makes Show return null.
 */
using System.Windows;
using System.Windows.Input;

namespace FenbeVel.WPF.BeldaTra
{
    public partial class AQInputDialog : RevitWindowBase
    {
        public string InputValue { get; private set; }

        public AQInputDialog()
        {
            InitializeComponent();
        }

        public static string? Show(string prompt, string title = "Input", string defaultValue = "")
        {
            var dialog = new AQInputDialog
            {
                Title = title ?? "Input",
            };

            // A null prompt or default value is shown as empty text instead of failing.
            dialog.PART_Prompt.Text = prompt ?? string.Empty;
            dialog.PART_Input.Text = defaultValue ?? string.Empty;
            dialog.PART_Input.SelectAll();
            dialog.PART_Input.Focus();

            var result = dialog.ShowDialog();
            // A false or null dialog result, such as closing from the title bar, both produce
            // null.
            if (result != true)
                return null;

            return dialog.InputValue;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            InputValue = PART_Input.Text;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            InputValue = null;
            DialogResult = false;
        }

        private void Input_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Pressing Enter does the same as OK; any other key falls through to normal text
            // input.
            if (e.Key == Key.Enter)
            {
                InputValue = PART_Input.Text;
                DialogResult = true;
            }
        }
    }
}
