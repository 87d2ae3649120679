/*
 * Asks whether to create one Hue object and closes with DialogResult true for Yes or false for No.
 * When DoForAll is ticked, the answer is also recorded on the model as AllYes or AllNo.
 */
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;
using Calvavio.ErcDesigner.CoreConnection;

namespace Calvavio.ErcDesigner.EditorDialogs {
  /// <summary>
  /// Interaction logic for ConfirmCreateHueObjectDialog.xaml
  /// </summary>
  public partial class ConfirmCreateHueObjectDialog {
    private ConfirmCreateHueObjectViewModel _model;


    public ConfirmCreateHueObjectDialog(ConfirmCreateHueObjectViewModel model) {
      _model = model;
      InitializeComponent();
      DataContext = _model;
    }


    private void YesButton_Click(object sender, RoutedEventArgs e) {
      DialogResult = true;
      // Only the flag for the chosen answer is set, so the caller can reuse it for the remaining
      // objects.
      if (_model.DoForAll) {
        _model.AllYes = true;
      }

      Close();
    }


    private void NoButton_Click(object sender, RoutedEventArgs e) {
      DialogResult = false;
      if (_model.DoForAll) {
        _model.AllNo = true;
      }

      Close();
    }
  }
}
