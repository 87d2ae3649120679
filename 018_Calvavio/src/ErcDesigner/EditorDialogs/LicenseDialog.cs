/*
 * A four-box entry dialog for a 16-character license key in four groups of four. Typed input is
 * limited to letters and digits, and a full box moves focus to the next one. A pasted or preset
 * key is cleaned, upper-cased, cut to 16 characters and split across the boxes. Closing or
 * activating writes the joined key and a completeness flag into the shared LicenseViewModel.
 * Activation only sets DialogResult to true when all four groups hold exactly four characters.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class LicenseDialog : Window
    {
        private readonly LicenseViewModel _model;
        /// <summary>
        /// Case-insensitive, so lower-case letters pass the typing filter; they are upper-cased
        /// later when the key is stored.
        /// </summary>
        private static readonly Regex _alphanumericRegex = new Regex("^[A-Z0-9]+$", RegexOptions.IgnoreCase);

        public LicenseDialog(LicenseViewModel model)
        {
            _model = model;
            // InitializeComponent must run before DistributeSerial, because the four text boxes
            // only exist afterwards. A null key is treated as empty, which leaves every box empty
            // and focuses Part1TextBox.
            InitializeComponent();
            DataContext = _model;
            DistributeSerial(model.ActivationKey ?? string.Empty);
        }

        private void SerialPart_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true drops the typed text, so any input that is not entirely
            // letters and digits never reaches the box.
            e.Handled = !_alphanumericRegex.IsMatch(e.Text);
        }

        private void SerialPart_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            // Reaching MaxLength advances focus. Part4TextBox has no successor, so focus stays
            // there.
            if (textBox != null && textBox.Text.Length == textBox.MaxLength)
            {
                MoveToNextBox(textBox);
            }
        }

        private void MoveToNextBox(TextBox current)
        {
            if (current == Part1TextBox) Part2TextBox.Focus();
            else if (current == Part2TextBox) Part3TextBox.Focus();
            else if (current == Part3TextBox) Part4TextBox.Focus();
        }

        private void Part1TextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string pastedText = (string)e.DataObject.GetData(DataFormats.Text);
                PasteAndDistributeSerial(pastedText);
                // Cancelling the command stops WPF from also inserting the raw clipboard text,
                // which would otherwise duplicate or overflow what DistributeSerial placed.
                e.CancelCommand();
            }
        }

        private void PasteAndDistributeSerial(string input)
        {
            DistributeSerial(input);

            var currentBox = (TextBox)Keyboard.FocusedElement;
            // The caret move is queued on the dispatcher so it runs after the focus and text
            // changes made by DistributeSerial have been processed.
            currentBox?.Dispatcher.InvokeAsync(() =>
            {
                currentBox.CaretIndex = currentBox.Text.Length;
            });
        }

        private void DistributeSerial(string input)
        {
            // Separators and any other characters are removed first. For example,
            // "ab12-cd34-ef56-gh78" becomes "AB12CD34EF56GH78", and longer input is cut to 16
            // characters.
            string cleaned = Regex.Replace(input.ToUpperInvariant(), "[^A-Z0-9]", "");
            cleaned = cleaned.Substring(0, Math.Min(16, cleaned.Length));

            string part1 = cleaned.Length >= 4 ? cleaned.Substring(0, 4) : cleaned;
            // Short input fills the boxes from the left. For example, "ABCDEF" gives part1 "ABCD",
            // part2 "EF", and empty part3 and part4.
            string part2 = cleaned.Length >= 8 ? cleaned.Substring(4, 4) : (cleaned.Length > 4 ? cleaned.Substring(4) : "");
            string part3 = cleaned.Length >= 12 ? cleaned.Substring(8, 4) : (cleaned.Length > 8 ? cleaned.Substring(8) : "");
            string part4 = cleaned.Length > 12 ? cleaned.Substring(12) : "";

            Part1TextBox.Text = part1;
            Part2TextBox.Text = part2;
            Part3TextBox.Text = part3;
            Part4TextBox.Text = part4;

            // Focus goes to the first group with fewer than four characters. With "ABCDEF" that is
            // Part2TextBox.
            if (part1.Length < 4) { Part1TextBox.Focus(); return; }
            if (part2.Length < 4) { Part2TextBox.Focus(); return; }
            if (part3.Length < 4) { Part3TextBox.Focus(); return; }
            Part4TextBox.Focus();
        }

        /// <summary>
        /// Joins the raw box texts with hyphens, without the trimming and upper-casing that
        /// UpdateActivationKey applies.
        /// </summary>
        public string GetSerialKey() => $"{Part1TextBox.Text}-{Part2TextBox.Text}-{Part3TextBox.Text}-{Part4TextBox.Text}";

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing also stores whatever was entered, but DialogResult stays unset.
            UpdateActivationKey();
            Close();
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            UpdateActivationKey();
            if (!_model.IsValidKey)
            {
                RadMessageBox.Show("Please enter a complete 16-character license key.", MessageBoxButton.OK);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void UpdateActivationKey()
        {
            string p1 = Part1TextBox.Text.Trim().ToUpper();
            string p2 = Part2TextBox.Text.Trim().ToUpper();
            string p3 = Part3TextBox.Text.Trim().ToUpper();
            string p4 = Part4TextBox.Text.Trim().ToUpper();

            _model.ActivationKey = $"{p1}-{p2}-{p3}-{p4}";
            // The stored key always has three hyphens, even when groups are empty; for example,
            // empty boxes give "---". Validity needs every trimmed group to be exactly four
            // characters.
            _model.IsValidKey = (p1.Length == 4 && p2.Length == 4 && p3.Length == 4 && p4.Length == 4);
        }
    }
}
