/*
 * Loads the XAML-defined content; the control has no code-behind logic beyond that.
 */
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls
{
    public partial class EventControl : UserControl
    {
        public EventControl()
        {
            InitializeComponent();
        }
    }
}
