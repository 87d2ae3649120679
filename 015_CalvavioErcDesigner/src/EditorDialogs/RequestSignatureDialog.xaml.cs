/*
 * Code-behind bound to RequestSignatureViewModel. When the model reports an offline certificate,
 * it regroups the activation code as the user types. It blocks OK until the model's serial check
 * passes and forwards the sign and copy-link buttons to the model.
 */
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Serilog;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    /// <summary>
    /// Dialog that shows the auto-validated licensing values and the result of the signing request.
    /// </summary>

    public partial class RequestSignatureDialog : Window
    {
        private readonly RequestSignatureViewModel _model;
        /// <summary>
        /// Set while the handler writes Text itself, so the TextChanged raised by that write
        /// returns at once.
        /// </summary>
        private bool _formattingCode;

        public RequestSignatureDialog(RequestSignatureViewModel model)
        {
            _model = model;
            InitializeComponent();
            DataContext = _model;
        }

        private void ActivationCodeInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_formattingCode || !_model.IsOfflineCertificate || sender is not TextBox code)
            {
                return;

            }

            // Caret position counted in serial characters only, ignoring dashes and whitespace, so
            // it can be mapped back after regrouping.
            var caretSerialIndex = code.Text.Take(code.CaretIndex).Count(c => c is not '-' && !char.IsWhiteSpace(c));
            var serial = code.Text
                .Where(c => c is not '-' && !char.IsWhiteSpace(c))
                .Select(c => char.ToUpperInvariant(c) is 'I' or 'L' ? '1' : char.ToUpperInvariant(c) is 'O' ? '0' : char.ToUpperInvariant(c))
                .ToArray();
            var formatted = string.Join("-", serial.Chunk(5).Select(group => new string(group)));
            if (formatted == code.Text)
            {
                return;

            }

            _formattingCode = true;
            code.Text = formatted;
            // Adds one dash per full group before the caret: 6 serial characters give 6 + 5/5 = 7,
            // just past the first dash, while 5 give 5 + 4/5 = 5, just before it.
            code.CaretIndex = Math.Min(formatted.Length, caretSerialIndex + Math.Max(0, caretSerialIndex - 1) / 5);
            _formattingCode = false;
        }

        private void ActivationCodeInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_model.IsOfflineCertificate || sender is not TextBox code || code.SelectionLength > 0)
            {
                return;

            }

            var caret = code.CaretIndex;
            // Backspace just after a dash, or Delete just before one, selects the dash with its
            // neighbouring character. The key is left unhandled, so its normal action deletes
            // both; deleting only the dash would be undone by regrouping.
            if (e.Key is Key.Back && caret > 1 && code.Text[caret - 1] is '-')
            {
                code.Select(caret - 2, 2);
            }
            else if (e.Key is Key.Delete && caret < code.Text.Length - 1 && code.Text[caret] is '-')
            {
                code.Select(caret, 2);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_model.IsSerialValid)
            {
                Log.Warning("Invalid serial entered");
                RadMessageBox.Show(_model.InvalidCodeMessage, MessageBoxButton.OK, false);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void SignButton_Click(object sender, RoutedEventArgs e)
        {
            _model.OpenSigningUrl();
        }

        private void CopyLinkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _model.CopySigningUrl();
            }
            catch (Exception ex)
            {
                // Any exception from the copy is logged and reported instead of propagating.
                Log.Warning(ex, "Could not copy license URL to clipboard.");
                RadMessageBox.Show("Could not copy the link to the clipboard.", MessageBoxButton.OK, false);
            }
        }
    }
}
