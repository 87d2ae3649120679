/*
 * Code-behind for the blinking status light, whose constructor only loads the markup-defined
 * layout.
 */
namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// Interaction logic for BlinkingLedControl.xaml
    /// </summary>
    public partial class BlinkingLedControl
    {
        public BlinkingLedControl()
        {
            InitializeComponent();
        }
    }
}
