using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.Helpers;

/// <summary>
/// Keyboard handling shared by the dialogs: <em>Enter</em> activates the button
/// marked with <c>IsAccept</c>, <em>Escape</em> the one marked with <c>IsCancel</c>.
/// </summary>
public static class DialogKeyboard
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(DialogKeyboard),
            new PropertyMetadata(false, EnabledChanged));

    public static readonly DependencyProperty IsAcceptProperty =
        DependencyProperty.RegisterAttached("IsAccept", typeof(bool), typeof(DialogKeyboard), new PropertyMetadata(false));

    public static readonly DependencyProperty IsCancelProperty =
        DependencyProperty.RegisterAttached("IsCancel", typeof(bool), typeof(DialogKeyboard), new PropertyMetadata(false));

    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

    public static bool GetIsAccept(DependencyObject element) => (bool)element.GetValue(IsAcceptProperty);

    public static void SetIsAccept(DependencyObject element, bool value) => element.SetValue(IsAcceptProperty, value);

    public static bool GetIsCancel(DependencyObject element) => (bool)element.GetValue(IsCancelProperty);

    public static void SetIsCancel(DependencyObject element, bool value) => element.SetValue(IsCancelProperty, value);

    private static void EnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not FrameworkElement frameworkElement)
            return;

        if ((bool)args.NewValue)
            frameworkElement.KeyDown += KeyDown;
        else
            frameworkElement.KeyDown -= KeyDown;
    }

    private static void KeyDown(object sender, KeyEventArgs args)
    {
        if (args.Handled)
            return;

        if (TryHandleKey((FrameworkElement)sender, args.Key, Keyboard.Modifiers, Keyboard.FocusedElement as DependencyObject))
            args.Handled = true;
    }

    /// <summary>
    /// Activates the button marked as either accept or cancel button for key
    /// presses; pressing <em>Enter</em> in a multi-line text box keeps editing.
    /// Returns whether the key has been handled.
    /// </summary>
    internal static bool TryHandleKey(FrameworkElement root, Key key, ModifierKeys modifiers,
        DependencyObject? focused)
    {
        if (modifiers != ModifierKeys.None || key is not (Key.Enter or Key.Escape))
            return false;

        if (key == Key.Enter
            && focused is TextBox { AcceptsReturn: true })
        {
            return false;
        }

        var dependencyProperty = key == Key.Enter ? IsAcceptProperty : IsCancelProperty;
        DependencyObject? searchRoot = root is ContentControl contentControl
            ? contentControl.Content as DependencyObject
            : root;

        if (FindButton(searchRoot, dependencyProperty) is ButtonBase { } button)
        {
            if (!button.IsEnabled || button.Visibility != Visibility.Visible)
                return false;

            if (key == Key.Enter && focused is TextBox focusedTextBox)
            {
                /* A text box may still hold an entry not yet pushed to its source;
                   pressing Enter must flag it as erroneous instead of closing. */
                focusedTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                if (Validation.GetHasError(focusedTextBox))
                    return true;
            }

            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
            return true;
        }

        /* No cancel button found: Escape still closes the window. */
        if (key == Key.Escape)
        {
            switch (root)
            {
                case RadWindow radWindow:
                    radWindow.Close();
                    return true;
                case Window window:
                    window.Close();
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Depth-first search for the button marked with the given attached property.
    /// </summary>
    private static ButtonBase? FindButton(DependencyObject? parent, DependencyProperty role)
    {
        if (parent is null)
            return null;

        if (parent is ButtonBase button && (bool)button.GetValue(role))
            return button;

        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            if (FindButton(child, role) is { } found)
                return found;
        }

        return null;
    }
}
