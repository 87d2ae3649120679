/*
 * Edits the Game Host preferences (PreferencesViewModel). The caller stores them afterwards; OK
 * closes only when the model accepts the password settings.
 */
using System.Windows;

namespace Calvavio.ErcGameHost.EditorDialogs;

public partial class EditPreferences : Window
{
    private readonly PreferencesViewModel _model;

    public EditPreferences(PreferencesViewModel model)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;
        passwordBox.Password = model.Password ?? "";
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        _model.Password = passwordBox.Password;
        if (_model.AcceptChanges())
            DialogResult = true;
    }
}
