/*
 * Adds keyboard handling to WPF dialogs through attached properties. Setting Enabled on a root
 * element subscribes a KeyDown handler. On plain Enter the handler clicks the descendant button
 * marked IsAccept, and on plain Escape the one marked IsCancel, found by a search of the logical
 * tree. If a Window root has no cancel button, Escape closes the window instead.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Calvavio.ErcDesigner.Helpers;

public static class DialogKeyboard
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(DialogKeyboard),
        new PropertyMetadata(false, EnabledChanged));

    public static readonly DependencyProperty IsAcceptProperty =
        DependencyProperty.RegisterAttached("IsAccept", typeof(bool), typeof(DialogKeyboard),
        new PropertyMetadata(false));

    public static readonly DependencyProperty IsCancelProperty =
        DependencyProperty.RegisterAttached("IsCancel", typeof(bool), typeof(DialogKeyboard),
        new PropertyMetadata(false));

    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);
    public static bool GetIsAccept(DependencyObject element) => (bool)element.GetValue(IsAcceptProperty);
    public static void SetIsAccept(DependencyObject element, bool value) => element.SetValue(IsAcceptProperty, value);
    public static bool GetIsCancel(DependencyObject element) => (bool)element.GetValue(IsCancelProperty);
    public static void SetIsCancel(DependencyObject element, bool value) => element.SetValue(IsCancelProperty, value);

    /// <summary>
    /// The callback runs only when the value changes, so setting true twice does not subscribe
    /// twice; elements that are not FrameworkElement are ignored.
    /// </summary>
    private static void EnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not FrameworkElement root)
        {
            return;
        }

        if ((bool)args.NewValue)
        {
            root.KeyDown += KeyDown;
        }
        else
        {
            root.KeyDown -= KeyDown;
        }
    }

    private static void KeyDown(object sender, KeyEventArgs args)
    {
        // KeyDown bubbles up from the focused control, so a control that already used the key
        // keeps it.
        if (args.Handled)
        {
            return;
        }

        if (TryHandleKey((FrameworkElement)sender, args.Key, Keyboard.Modifiers, Keyboard.FocusedElement as DependencyObject))
        {
            args.Handled = true;
        }
    }

    internal static bool TryHandleKey(FrameworkElement root, Key key, ModifierKeys modifiers, DependencyObject focused)
    {
        // Any modifier disables the shortcut: Ctrl+Enter or Shift+Escape return false.
        if (modifiers != ModifierKeys.None || (key != Key.Enter && key != Key.Escape))
        {
            return false;
        }

        // Let a multi-line editor use Enter as a newline unless its dialog explicitly passes AcceptsReturn="False".
        if (key == Key.Enter && focused is TextBox { AcceptsReturn: true })
        {
            return false;
        }

        // For a Window or other ContentControl the search starts at its Content; the first
        // matching button in depth-first logical order wins.
        var button = FindButton(root is ContentControl content ? content.Content as DependencyObject : root,
            key == Key.Enter ? IsAcceptProperty : IsCancelProperty);

        if (button != null)
        {
            // A disabled, hidden or collapsed button swallows nothing and also prevents the Escape
            // window-close fallback below.
            if (!button.IsEnabled || button.Visibility != Visibility.Visible)
            {
                return false;
            }

            // Focus stays in the TextBox when Enter is pressed, so a binding that updates on lost
            // focus would not have pushed the text yet.
            if (key == Key.Enter && focused is TextBox focusedText)
            {
                // Validate the keyboard path exactly like the dialogs' accept buttons. A binding error leaves the
                // dialog open so the inline validation message can be corrected without discarding the request.
                focusedText.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                if (Validation.GetHasError(focusedText))
                {
                    return true;
                }
            }

            // Raising ClickEvent runs the button's Click handlers but does not go through OnClick,
            // so a bound Command is not executed.
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
            return true;
        }

        // Dialogs without a Cancel button use the window close path, preserving their normal cleanup.
        if (key == Key.Escape && root is Window window)
        {
            window.Close();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks the role only on ButtonBase elements; every other node, including an unmarked button,
    /// has its logical children searched.
    /// </summary>
    private static ButtonBase FindButton(DependencyObject parent, DependencyProperty role)
    {
        if (parent == null)
        {
            return null;
        }

        if (parent is ButtonBase button && (bool)button.GetValue(role))
        {
            return button;
        }

        // Logical children can include plain strings or data objects, so only DependencyObject
        // children are visited.
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            var found = FindButton(child, role);

            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
}
