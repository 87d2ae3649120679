/*
 * Giving a RadComboBox a Subject wires four handlers. Each dropdown opening stores a Session on
 * the combo with the subject and the selection at that moment. Closing, or navigation and typing
 * while closed, passes a session to Finish. Finish waits until the dispatcher is idle, then writes
 * at most one assignment between an ObjectModel and a DeviceChannelModel in whichever direction
 * subject and selection allow. Finally it refreshes the bound combo property from its source.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.Helpers;

/// <summary>
/// Delays committing an editable assignment combo until the choice is finished.
/// A mere flyout reopen must retain the prior object. Escape while the dropdown is open
/// cancels the choice; typing or navigating while the dropdown is closed commits the new match.
/// </summary>
public static class AssignmentSelection
{
    public static readonly DependencyProperty SubjectProperty =
        DependencyProperty.RegisterAttached("Subject", typeof(object), typeof(AssignmentSelection),
            new PropertyMetadata(null, SubjectChanged));

    /// <summary>
    /// Holds the pending session for each combo, and each Begin replaces it.
    /// </summary>
    private static readonly DependencyProperty SessionProperty =
        DependencyProperty.RegisterAttached("Session", typeof(Session), typeof(AssignmentSelection));

    private sealed class Session
    {
        public object? Subject;
        public object? InitialSelection;
        public bool Cancelled;
    }

    public static object? GetSubject(DependencyObject target) => target.GetValue(SubjectProperty);

    public static void SetSubject(DependencyObject target, object? value) => target.SetValue(SubjectProperty, value);

    private static void SubjectChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not RadComboBox combo)
            return;

        // Handlers are removed before being added, so repeated subject changes never stack them.
        // Clearing the session discards any pending Finish, because Finish checks session
        // identity.
        combo.DropDownOpened -= Opened;
        combo.DropDownClosed -= Closed;
        combo.PreviewKeyDown -= KeyDown;
        combo.PreviewTextInput -= TextInput;
        combo.ClearValue(SessionProperty);
        if (args.NewValue == null)
            return;

        combo.DropDownOpened += Opened;
        combo.DropDownClosed += Closed;
        combo.PreviewKeyDown += KeyDown;
        combo.PreviewTextInput += TextInput;
    }

    private static Session Begin(RadComboBox combo)
    {
        // InitialSelection is the snapshot Finish compares against to decide whether anything
        // changed.
        var session = new Session { Subject = GetSubject(combo), InitialSelection = combo.SelectedItem };
        combo.SetValue(SessionProperty, session);
        return session;
    }

    private static void Opened(object sender, EventArgs args) => Begin((RadComboBox)sender);

    private static void Closed(object sender, EventArgs args)
    {
        var combo = (RadComboBox)sender;
        if (combo.GetValue(SessionProperty) is Session session)
            Finish(combo, session);
    }

    private static void KeyDown(object sender, KeyEventArgs args)
    {
        var combo = (RadComboBox)sender;
        // While open, only Escape matters: it flags the session so the Closed handler's Finish
        // writes nothing.
        if (combo.IsDropDownOpen)
        {
            if (args.Key == Key.Escape && combo.GetValue(SessionProperty) is Session session)
                session.Cancelled = true;
            return;
        }

        // Unmodified list navigation keys count; other keys or any modifier leave the combo alone
        // here.
        var command = Keyboard.Modifiers != ModifierKeys.None || args.Key is not (Key.Up or Key.Down
            or Key.PageUp or Key.PageDown or Key.Home or Key.End);
        if (command)
            return;

        // Begin runs before the key moves the selection. Example: a closed combo shows A and Down
        // is pressed; the session captures A, the key selects B, and the deferred Finish sees B,
        // not A, and assigns B.
        Finish(combo, Begin(combo));
    }

    private static void TextInput(object sender, TextCompositionEventArgs args)
    {
        var combo = (RadComboBox)sender;
        // Typed text likewise starts and finishes a session while the dropdown is closed; empty
        // text is ignored.
        if (!combo.IsDropDownOpen && !string.IsNullOrEmpty(args.Text))
            Finish(combo, Begin(combo));
    }

    private static void Finish(RadComboBox combo, Session session)
    {
        // Runs after RadComboBox's internal closed handling.
        combo.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            // A newer session or a changed subject makes this deferred callback stale, so it does
            // nothing.
            if (combo.GetValue(SessionProperty) != session || GetSubject(combo) != session.Subject)
                return;

            combo.ClearValue(SessionProperty);
            // Reopening without choosing, or reselecting the same instance, writes nothing.
            if (!session.Cancelled && !ReferenceEquals(combo.SelectedItem, session.InitialSelection))
            {
                // A committed choice is a single assignment write.
                if (session.Subject is ObjectModel subjectObject
                    && combo.SelectedItem is DeviceChannelModel channelForObject)
                {
                    channelForObject.MakeObjectAssignment(subjectObject);
                }
                else if (session.Subject is DeviceChannelModel subjectChannel
                    && combo.SelectedItem is ObjectModel objectForChannel)
                {
                    subjectChannel.MakeObjectAssignment(objectForChannel);
                }
            }

            // This runs even when cancelled or unchanged, so the combo is reset to the model's
            // value. With no binding on that property, nothing happens.
            combo.GetBindingExpression(SelectorProperty(session.Subject))?.UpdateTarget();
        });
    }

    /// <summary>
    /// Channel subjects bind the combo's Text, and all others bind SelectedItem.
    /// </summary>
    private static DependencyProperty SelectorProperty(object? subject)
        => subject is DeviceChannelModel ? RadComboBox.TextProperty : Selector.SelectedItemProperty;
}
