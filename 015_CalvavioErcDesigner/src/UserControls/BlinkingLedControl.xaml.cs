/*
 * Code-behind for a control whose XAML holds only an empty Grid; the constructor just loads that
 * markup.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// Interaction logic for BlinkingLedControl.xaml
    /// </summary>
    public partial class BlinkingLedControl : UserControl
    {
        public BlinkingLedControl()
        {
            InitializeComponent();
        }
    }
}
