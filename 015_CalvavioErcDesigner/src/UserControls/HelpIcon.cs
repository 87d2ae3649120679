/*
 * Shows "?" as its content and opens a popup on request; because StaysOpen is false, WPF closes
 * the popup when a click lands outside it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// A "?" that shows its help content in a popup.
    /// </summary>
    public class HelpIcon : ContentControl
    {
        private readonly Popup _popup = new() { StaysOpen = false, AllowsTransparency = true };

        public HelpIcon()
        {
            Content = "?";
            _popup.Child = new Border();
        }

        public void ShowPopup(Window owner)
        {
            // The popup is placed relative to the given window, not to this icon.
            _popup.PlacementTarget = owner;
            _popup.IsOpen = true;
        }

        public void ClosePopup() => _popup.IsOpen = false;
    }
}
