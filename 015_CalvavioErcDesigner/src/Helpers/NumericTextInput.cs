using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calvavio.ErcDesigner.Helpers;

/// <summary>
/// Lets the given text boxes take digits only, typed or pasted.
/// </summary>
internal static class NumericTextInput
{
    private static readonly Regex _numericRegex = new("^[0-9]+$");

    public static void Attach(params TextBox[] textBoxes)
    {
        foreach (var textBox in textBoxes)
        {
            textBox.PreviewTextInput += (_, e) => e.Handled = !_numericRegex.IsMatch(e.Text);
            DataObject.AddPastingHandler(textBox, OnPasting);
        }
    }

    private static void OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (e.DataObject.GetData(typeof(string)) is not string pastedText || !_numericRegex.IsMatch(pastedText))
            e.CancelCommand();
    }
}
