/*
 * Handles one effect sequence: deletes its selected command, starts or stops a test run, and lets
 * pending effect edits veto a commit request. The sequence model comes from the DataContext and is
 * read again on every click.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
  public partial class EffectSequencePropertiesView : UserControl
  {
    public EffectSequencePropertiesView()
    {
      InitializeComponent();
    }

    private CommandSequenceModel Model => DataContext as CommandSequenceModel;

    private void EffectSequenceProperties_DataContextChanged( // gate the Room Test trigger behind committing an in-progress edit
      object sender,
      DependencyPropertyChangedEventArgs e )
    {
      // The weak subscription follows the DataContext, so only the current sequence reaches this
      // view's veto, and a replaced model is not kept alive by it.
      if ( e.OldValue is CommandSequenceModel oldModel )
      {
        WeakEventManager<CommandSequenceModel, CancelEventArgs>.RemoveHandler( oldModel, nameof( CommandSequenceModel.CommitEditsRequested ), CommitEditsRequested );
      }

      if ( e.NewValue is CommandSequenceModel newModel )
      {
        WeakEventManager<CommandSequenceModel, CancelEventArgs>.AddHandler( newModel, nameof( CommandSequenceModel.CommitEditsRequested ), CommitEditsRequested );
      }
    }

    private void CommitEditsRequested( object sender, CancelEventArgs e )
    {
      // The OR-assignment keeps a cancel that another subscriber already set. A failed TryCommit
      // adds a cancel, and a successful one never clears it.
      e.Cancel |= !PendingEffectEdits.TryCommit( this );
    }


    private void DeleteCommandButton_Click(object sender, RoutedEventArgs e)
    {
      // Deletes only when both a sequence and its selected command exist.
      if ( Model is { } model && model.SelectedItem is { } command )
      {
        model.DeleteCommand( command );
      }
    }

    // send this effect's start and stop to test it
    private async void StartTestButton_Click( object sender, RoutedEventArgs e )
    {
      // Nothing is sent when the DataContext is not a sequence.
      if ( Model is { } model ) await model.SendStartAsync();
    }

    private async void StopTestButton_Click( object sender, RoutedEventArgs e )
    {
      if ( Model is { } model ) await model.SendStopAsync();
    }
  }
}
