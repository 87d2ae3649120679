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
    /// Interaction logic for AudioRoutingControl.xaml
    /// </summary>
    public partial class AudioRoutingControl : UserControl
    {
        public AudioRoutingControl()
        {
            InitializeComponent();
        }
    }
}
