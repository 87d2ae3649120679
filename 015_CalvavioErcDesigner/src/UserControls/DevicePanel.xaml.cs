/*
 * Its constructor only loads the XAML layout. This code-behind adds no handlers or state of its
 * own.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// Interaction logic for DevicePanel.xaml
    /// </summary>
    public partial class DevicePanel : UserControl
    {
        public DevicePanel()
        {
            InitializeComponent();
        }
    }
}
