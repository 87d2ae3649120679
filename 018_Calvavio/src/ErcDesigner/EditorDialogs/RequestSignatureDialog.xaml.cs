using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using Serilog;

namespace Calvavio.ErcDesigner.EditorDialogs;

/// <summary>
/// The Request Signature dialog — QR code + optional browser-open buttons + code entry.
/// </summary>
public partial class RequestSignatureDialog : Window
{
    readonly RequestSignatureViewModel _model;
    /// <summary>
    /// Setting Text raises TextChanged again, and this flag stops that nested call.
    /// </summary>
    bool _formattingCode;

    public RequestSignatureDialog(RequestSignatureViewModel model)
    {
        _model = model;
        InitializeComponent();
        DataContext = _model;
    }

    void ActivationCodeInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_formattingCode
            || !_model.IsOfflineCertificate
            || sender is not TextBox textBox)
        {
            return;
        }

        // The caret is counted in symbols rather than characters, so it can be restored after the
        // hyphens move.
        int caretAfterSymbols = textBox.Text
            .Take(textBox.CaretIndex)
            .Count(c => c != '-' && !char.IsWhiteSpace(c));
        var symbols = textBox.Text
            .Where(c => c != '-' && !char.IsWhiteSpace(c))
            .Select(char.ToUpperInvariant)
            .Select(c => c switch { 'I' or 'L' => '1', 'O' => '0', _ => c })
            .ToArray();
        string formatted = string.Join("-", symbols.Chunk(5).Select(group => new string(group)));
        if (formatted == textBox.Text)
        {
            return;
        }

        _formattingCode = true;
        textBox.Text = formatted;
        // Caret after 7 symbols: 7 + 6/5 = 8, which lands just after "ABCDE-FG". After 5 symbols:
        // 5 + 0 = 5, which lands before the hyphen.
        textBox.CaretIndex = Math.Min(formatted.Length, caretAfterSymbols + Math.Max(0, caretAfterSymbols - 1) / 5);
        _formattingCode = false;
    }

    void ActivationCodeInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_model.IsOfflineCertificate
            || sender is not TextBox textBox
            || textBox.SelectionLength != 0)
        {
            return;
        }

        int caret = textBox.CaretIndex;
        // Selecting the hyphen and the symbol before it lets the default Backspace delete both.
        // The check caret > 1 keeps caret - 2 in range.
        if (e.Key == Key.Back && caret > 1 && textBox.Text[caret - 1] == '-')
        {
            textBox.Select(caret - 2, 2);
            return;
        }

        // Selects the hyphen and the symbol after it. The bound keeps the two-character selection
        // inside the text.
        if (e.Key == Key.Delete && caret < textBox.Text.Length - 1 && textBox.Text[caret] == '-')
        {
            textBox.Select(caret, 2);
        }
    }

    void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // An invalid code keeps the dialog open and leaves DialogResult unset.
        if (!_model.IsSerialValid)
        {
            Log.Warning("Invalid serial entered");
            RadMessageBox.Show(_model.InvalidCodeMessage, MessageBoxButton.OK);
            return;
        }
        DialogResult = true;
        Close();
    }

    void SignButton_Click(object sender, RoutedEventArgs e)
    {
        _model.OpenSigningUrl();
    }

    void CopyLinkButton_Click(object sender, RoutedEventArgs e)
    {
        try { _model.CopySigningUrl(); }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "Could not copy license URL to clipboard.");
            RadMessageBox.Show("Could not copy the link to the clipboard.", MessageBoxButton.OK);
        }
    }
}
