/*
 * Handles the command sequence editor panel, using the CommandSequenceModel in DataContext. When
 * the model raises CommitEditsRequested, the view tries to commit pending edits and cancels the
 * request if that fails. The buttons delete the selected command and send start and stop test
 * requests.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;
/// <summary>
/// Interaction logic for EffectSequencePropertiesView.xaml
/// </summary>
public partial class EffectSequencePropertiesView : UserControl
{
  public EffectSequencePropertiesView()
  {
    InitializeComponent();
  }

  private CommandSequenceModel? Model => DataContext as CommandSequenceModel;

  private void EffectSequenceProperties_DataContextChanged(
    object sender, DependencyPropertyChangedEventArgs e)
  {
    // The subscription moves from the old model to the new one, so only the current model's
    // requests reach this view. A weak subscription also keeps the model from holding this view
    // alive.
    if (e.OldValue is CommandSequenceModel oldModel)
      WeakEventManager<CommandSequenceModel, CancelEventArgs>.RemoveHandler(
        oldModel, nameof(CommandSequenceModel.CommitEditsRequested), CommitEditsRequested);
    if (e.NewValue is CommandSequenceModel newModel)
      WeakEventManager<CommandSequenceModel, CancelEventArgs>.AddHandler(
        newModel, nameof(CommandSequenceModel.CommitEditsRequested), CommitEditsRequested);
  }

  private void CommitEditsRequested(object? sender, CancelEventArgs e)
  {
    // With |=, a cancel already set by another handler is kept. This handler only adds a cancel
    // when TryCommit fails.
    e.Cancel |= !PendingEffectEdits.TryCommit(this);
  }

  private void DeleteCommandButton_Click(object sender, RoutedEventArgs e)
  {
    // Delete needs both a model and a selected command.
    if (Model is { } sequence && sequence.SelectedItem is { } command)
      sequence.DeleteCommand(command);
  }

    private async void StartTestButton_Click(object sender, RoutedEventArgs e)
    {
        if (Model is { } sequence)
          await sequence.SendStartAsync();
    }

    private async void StopTestButton_Click(object sender, RoutedEventArgs e)
    {
        if (Model is { } sequence)
          await sequence.SendStopAsync();
    }
}
