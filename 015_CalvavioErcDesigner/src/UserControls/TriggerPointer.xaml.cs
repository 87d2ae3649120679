/*
 * Wraps a trigger label for a CommandModel and passes its mouse events on as public events for
 * drag handling. Mouse-down tries to capture the mouse and always raises OnLabelMouseDown. Move
 * and up are passed on only while captured, and mouse-up releases the capture. Bind lets one
 * instance be reused for another command.
 */
using Calvavio.ErcDesigner.DataModels;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// Interaction logic for TriggerPointer.xaml
/// </summary>
public partial class TriggerPointer : UserControl
{
  private bool _captured;

  internal CommandModel CommandModel { get; private set; }

  public bool Captured => _captured;

  internal TriggerPointer(CommandModel commandModel)
  {
    CommandModel = commandModel;
    DataContext = commandModel;
    InitializeComponent();
  }

  internal void Bind(CommandModel commandModel)
  {
    CommandModel = commandModel;
    DataContext = commandModel;
  }

  public event EventHandler<MouseButtonEventArgs>? OnLabelMouseDown;
  public event EventHandler<MouseButtonEventArgs>? OnLabelMouseUp;
  public event EventHandler<MouseEventArgs>? OnLabelMouseMove;

  /// <summary>
  /// Releases the capture without raising OnLabelMouseUp, so listeners get no drop for the
  /// cancelled drag.
  /// </summary>
  internal void CancelCapture()
  {
    if (triggerLabel.IsMouseCaptured) triggerLabel.ReleaseMouseCapture();
    _captured = false;
  }

  private void TriggerLabel_MouseDown(object sender, MouseButtonEventArgs e)
  {
    // The flag is set only if the capture succeeds, but the down event is still raised when it
    // fails.
    if (triggerLabel.CaptureMouse())
      _captured = true;
    OnLabelMouseDown?.Invoke(this, e);
  }

  private void TriggerLabelMouseUp(object sender, MouseButtonEventArgs e)
  {
    // An up without a prior capture is ignored, so listeners never get an unmatched mouse-up.
    if (_captured)
    {
      triggerLabel.ReleaseMouseCapture();
      _captured = false;
      OnLabelMouseUp?.Invoke(this, e);
    }
  }

  private void TriggerLabel_MouseMove(object sender, MouseEventArgs e)
  {
    if (_captured)
      OnLabelMouseMove?.Invoke(this, e);
  }
}
