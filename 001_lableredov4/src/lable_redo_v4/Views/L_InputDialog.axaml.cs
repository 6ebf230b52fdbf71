/*
 * Modal text-entry window that returns the trimmed input through Close when OK is pressed and null
 * on Cancel. With the one-argument constructor, the input must match a file-name pattern before
 * the window closes. The prompt constructor skips that check and can mask the typed text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Text.RegularExpressions;

namespace lable_redo_v4.Views
{
    public partial class L_InputDialog : Window
    {
        private MainWindow mParent;
        public L_InputDialog(MainWindow _parent)
        {
            InitializeComponent();
            mParent = _parent;
        }

        public L_InputDialog(MainWindow parent, string prompt, bool isPassword)
        {
            InitializeComponent();
            mParent = parent;
            // validateFileName is readonly but can still be assigned in a constructor; only this
            // constructor turns the file-name check off.
            validateFileName = false;
            this.PromptText.Text = prompt;
            // '\0' leaves the input unmasked.
            this.InputBox.PasswordChar = isPassword ? '●' : '\0';

            {
                this.PromptText.FontSize = this.InputBox.FontSize = this.OkButtonText.FontSize = this.CancelButtonText.FontSize = 16;

                this.OkButton.Width = this.CancelButton.Width = 110;

                this.OkButton.Height = this.CancelButton.Height = 38;
            }
        }

        public void SetInitialText(string text)
        {
            // Null becomes an empty box.
            this.InputBox.Text = text ?? "";
        }
        private async void Ok_Click(object sender, RoutedEventArgs e)
        {
            var value = (this.InputBox.Text ?? "").Trim();

            // For example, "  abc1 " trims to "abc1" and passes, while "1abc" fails, shows the
            // message and leaves the dialog open.
            if (validateFileName && !ValidNameRegex.IsMatch(value))
            {
                Common.Common_Class.MessageBoxShow(mParent,
                    "Имя файла должно содержать только латинские буквы и цифры. " +
                    "Первый символ обязательно должен быть буквой.");
                return;
            }
            Close(value);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close(null);
        }

        /// <summary>
        /// One ASCII letter followed by any ASCII letters or digits, so empty input fails.
        /// </summary>
        private static readonly Regex ValidNameRegex =
            new Regex("^[A-Za-z][A-Za-z0-9]*$", RegexOptions.Compiled);

        private readonly bool validateFileName = true;
    }
}
