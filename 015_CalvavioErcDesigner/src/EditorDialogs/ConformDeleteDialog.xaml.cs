/*
 * Confirms a deletion. OK closes the dialog with DialogResult true only when the model reports the
 * deletion as enabled.
 */
using System.Windows;
using System.Windows.Controls;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.EditorDialogs {
  /// <summary>
  /// Interaction logic for ConfirmDeleteDialog.xaml
  /// </summary>
  public partial class ConformDeleteDialog {
    private ConfirmDeleteViewModel _model;


    public ConformDeleteDialog(ConfirmDeleteViewModel model) {
      _model = model;
      InitializeComponent();
      DataContext = _model;
    }


    private void OkButton_Click(object sender, RoutedEventArgs e) {
      // When deletion is disabled, the click is ignored and the dialog stays open with no message.
      if (!_model.DeleteEnabled) {
        return;
      }

      DialogResult = true;
      Close();
    }
  }
}
