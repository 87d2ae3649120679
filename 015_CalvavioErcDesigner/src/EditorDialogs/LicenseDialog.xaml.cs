/*
 * Splits a license key across four text boxes. Keystrokes are limited to letters and digits, and
 * focus moves forward when a box reaches its MaxLength. Pasted text, or the model's existing key
 * at start, is cleaned, capped at 16 characters and spread four per box. Closing or activating
 * reads the boxes back into the model as a hyphenated key and sets IsValidKey. Activate only
 * closes with a true result when that flag holds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.EditorDialogs;

public partial class LicenseDialog
{
    /// <summary>
    /// IgnoreCase lets lowercase typing through, so boxes may hold lowercase until
    /// UpdateActivationKey uppercases the parts.
    /// </summary>
    private static readonly Regex _alphanumericRegex = new(@"^[A-Z0-9]+$", RegexOptions.IgnoreCase);

    private readonly LicenseViewModel _model;

    public LicenseDialog(LicenseViewModel model)
    {
        _model = model;
        InitializeComponent();
        DataContext = _model;
        // A null key becomes empty, so all boxes start blank and focus lands on the first box.
        DistributeSerial(model.ActivationKey ?? string.Empty);
    }

    private void SerialPart_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Setting Handled drops the whole composition, so typing "-" or a space inserts nothing.
        // Pastes do not pass through here, which is why the paste handler cleans its own text.
        e.Handled = !_alphanumericRegex.IsMatch(e.Text);
    }

    private void SerialPart_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // This also fires when DistributeSerial assigns text, so focus may jump during a fill.
        // DistributeSerial then sets the final focus itself.
        if (sender is TextBox textBox && textBox.Text.Length == textBox.MaxLength)
        {
            MoveToNextBox(textBox);
        }
    }

    /// <summary>
    /// The fourth box has no successor, so a full last part keeps focus.
    /// </summary>
    private void MoveToNextBox(TextBox current)
    {
        if (ReferenceEquals(current, Part1TextBox))
        {
            Part2TextBox.Focus();
        }
        else if (ReferenceEquals(current, Part2TextBox))
        {
            Part3TextBox.Focus();
        }
        else if (ReferenceEquals(current, Part3TextBox))
        {
            Part4TextBox.Focus();
        }
    }

    private void Part1TextBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetDataPresent(DataFormats.Text))
        {
            string pastedText = (string)e.DataObject.GetData(DataFormats.Text);
            PasteAndDistributeSerial(pastedText);
            // Cancelling stops the raw clipboard text from also being inserted into the first box
            // after it was distributed.
            e.CancelCommand();
        }
    }

    private void PasteAndDistributeSerial(string input)
    {
        DistributeSerial(input);

        // Flytter fokus til sidste aktive felt
        TextBox currentBox = (TextBox)Keyboard.FocusedElement;
        // The caret move is queued on the dispatcher so it runs after the focus change and text
        // assignment have settled.
        currentBox?.Dispatcher.InvokeAsync(() =>
        {
            currentBox.CaretIndex = currentBox.Text.Length;
        });
    }

    private void DistributeSerial(string input)
    {
        // Fjerner alle bindestreger og mellemrum
        string cleaned = Regex.Replace(input.ToUpperInvariant(), @"[^A-Z0-9]", "");

        // For example, "abcd-efgh ijkl-mnop-qr" becomes "ABCDEFGHIJKLMNOPQR" and is then cut to
        // the first 16 characters.
        cleaned = cleaned.Substring(0, Math.Min(16, cleaned.Length));

        string p1 = cleaned.Length >= 4 ? cleaned.Substring(0, 4) : cleaned;
        // With cleaned "ABCDEF", p1 is "ABCD", p2 is "EF", and p3 and p4 are empty, so a short key
        // never throws on Substring.
        string p2 = cleaned.Length >= 8 ? cleaned.Substring(4, 4) : (cleaned.Length > 4 ? cleaned.Substring(4) : "");
        string p3 = cleaned.Length >= 12 ? cleaned.Substring(8, 4) : (cleaned.Length > 8 ? cleaned.Substring(8) : "");
        string p4 = cleaned.Length > 12 ? cleaned.Substring(12) : "";

        Part1TextBox.Text = p1;
        Part2TextBox.Text = p2;
        Part3TextBox.Text = p3;
        Part4TextBox.Text = p4;

        // Focus goes to the first box holding fewer than four characters, overriding any jumps
        // made by TextChanged.
        if (p1.Length < 4) Part1TextBox.Focus();
        else if (p2.Length < 4) Part2TextBox.Focus();
        else if (p3.Length < 4) Part3TextBox.Focus();
        else Part4TextBox.Focus();
    }

    /// <summary>
    /// Empty boxes still produce the separators, giving "---".
    /// </summary>
    public string GetSerialKey()
    {
        return $"{Part1TextBox.Text}-{Part2TextBox.Text}-{Part3TextBox.Text}-{Part4TextBox.Text}";
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Closing still writes the partial key into the model, but DialogResult stays unset.
        UpdateActivationKey();
        Close();
    }

    private void BtnActivate_Click(object sender, RoutedEventArgs e)
    {
        UpdateActivationKey();

        if (!_model.IsValidKey)
        {
            _ = RadMessageBox.Show("Please enter a complete 16-character license key.",
                MessageBoxButton.OK, false);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void UpdateActivationKey()
    {
        // Uppercasing here normalises lowercase letters accepted by the case-insensitive filter.
        string p1 = Part1TextBox.Text.Trim().ToUpper();
        string p2 = Part2TextBox.Text.Trim().ToUpper();
        string p3 = Part3TextBox.Text.Trim().ToUpper();
        string p4 = Part4TextBox.Text.Trim().ToUpper();
        _model.ActivationKey = $"{p1}-{p2}-{p3}-{p4}"; // Bruger den formaterede version til visning
        // The key counts as valid only when each of the four parts has exactly four characters;
        // total length alone is not enough.
        _model.IsValidKey = (p1.Length == 4 && p2.Length == 4 && p3.Length == 4 && p4.Length == 4);
    }
}
