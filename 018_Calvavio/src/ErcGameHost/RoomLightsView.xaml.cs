/*
 * Code-behind only loads the XAML; the light columns are defined there.
 */
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcGameHost
{
    public partial class RoomLightsView : UserControl
    {
        public RoomLightsView()
        {
            InitializeComponent();
        }
    }
}
