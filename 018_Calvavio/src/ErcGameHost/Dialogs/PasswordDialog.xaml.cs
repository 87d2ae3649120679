/*
 * Asks for the given password (the preferences' one, or a new one to confirm); OK closes with
 * true only when the entry matches.
 */
using System.Windows;

namespace Calvavio.ErcGameHost.Dialogs;

public partial class PasswordDialog : Window
{
    private readonly string _password;

    public PasswordDialog(string password)
    {
        InitializeComponent();
        _password = password ?? "";
        Loaded += (_, _) => passwordBox.Focus();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        if (passwordBox.Password == _password)
        {
            DialogResult = true;
            return;
        }
        wrongPassword.Visibility = Visibility.Visible;
        passwordBox.Clear();
    }
}
